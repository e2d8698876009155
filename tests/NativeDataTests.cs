/*
 * Exercises the native data helpers: V3 normalization and reading vectors from Data lists, then
 * Data.Load parsing a binary map behind an eight-byte ASCII header. Streams are built in memory
 * through StartTests, and the load checks cover one good map and the malformed streams it must
 * reject.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Wish.Quarezo.Native;
using Xunit;

public class NativeDataTests
{
    [Fact]
    public void NormalizedZeroStaysZeroAndOthersHaveUnitLength()
    {
        // The zero vector normalizes to zero length and not to NaN from dividing by zero.
        V3 zero = new V3(0, 0, 0).Normalized;
        Assert.Equal(0f, zero.Length);
        Assert.False(float.IsNaN(zero.X));
        Assert.Equal(1f, new V3(3, 0, 4).Normalized.Length, 5);
        // (3, 0, 4) has length 5, so its normalized X is 3 / 5.
        Assert.Equal(0.6f, new V3(3, 0, 4).Normalized.X, 5);
    }

    [Fact]
    public void FromReadsThreeElementsAndEmptyDataIsZero()
    {
        V3 empty = V3.From(Data.Empty);
        Assert.Equal((0f, 0f, 0f), (empty.X, empty.Y, empty.Z));
        var list = new Data(new List<Data> { new Data(1.0), new Data(2.0), new Data(3.0), new Data(4.0) });
        // Only the first three elements are read; the fourth is ignored.
        V3 v = V3.From(list);
        Assert.Equal((1f, 2f, 3f), (v.X, v.Y, v.Z));
    }

    /// <summary>
    /// Writes the eight-byte ASCII header and then whatever the callback writes, and wraps the
    /// bytes in a stream.
    /// </summary>
    static MemoryStream Nat(System.Action<BinaryWriter> body) => new MemoryStream(StartTests.Bytes(w => { w.Write(Encoding.ASCII.GetBytes("VICNAT01")); body(w); }));

    [Fact]
    public void LoadReadsAMapAndRejectsBadFiles()
    {
        var map = new[] { ("a", (object)true) };
        Assert.True(Data.Load(Nat(w => StartTests.Nat(w, map))).B("a"));
        // One extra byte after a valid map is rejected.
        Assert.Throws<InvalidDataException>(() => Data.Load(Nat(w => { StartTests.Nat(w, map); w.Write((byte)0); })));
        // An unrecognized tag byte after the header is rejected.
        Assert.Throws<InvalidDataException>(() => Data.Load(Nat(w => w.Write((byte)9))));
        // A repeated key "a" throws an ArgumentException or one derived from it.
        Assert.ThrowsAny<System.ArgumentException>(() => Data.Load(Nat(w => StartTests.Nat(w, new[] { ("a", (object)false), ("a", (object)false) }))));
        // A header other than the expected one is rejected.
        Assert.Throws<InvalidDataException>(() => Data.Load(new MemoryStream(Encoding.ASCII.GetBytes("VICNAT02\0"))));
    }
}
