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
        V3 zero = new V3(0, 0, 0).Normalized;
        Assert.Equal(0f, zero.Length);
        Assert.False(float.IsNaN(zero.X));
        Assert.Equal(1f, new V3(3, 0, 4).Normalized.Length, 5);
        Assert.Equal(0.6f, new V3(3, 0, 4).Normalized.X, 5);
    }

    [Fact]
    public void CrossIsRightHandedComponentwise()
    {
        V3 c = V3.Cross(new V3(1, 0, 0), new V3(0, 1, 0));
        Assert.Equal((0f, 0f, 1f), (c.X, c.Y, c.Z));
        Assert.Equal(4f, V3.Lerp(new V3(0, 0, 0), new V3(2, 0, 0), 2f).X);
    }

    [Fact]
    public void FromReadsThreeElementsAndEmptyDataIsZero()
    {
        V3 empty = V3.From(Data.Empty);
        Assert.Equal((0f, 0f, 0f), (empty.X, empty.Y, empty.Z));
        var list = new Data(new List<Data> { new Data(1.0), new Data(2.0), new Data(3.0), new Data(4.0) });
        V3 v = V3.From(list);
        Assert.Equal((1f, 2f, 3f), (v.X, v.Y, v.Z));
    }

    static byte[] File(params byte[] body)
    {
        var bytes = new List<byte>(Encoding.ASCII.GetBytes("VICNAT01"));
        bytes.AddRange(body);
        return bytes.ToArray();
    }

    static byte[] Str(string s)
    {
        var b = new List<byte> { 3 };
        b.AddRange(System.BitConverter.GetBytes(Encoding.UTF8.GetByteCount(s)));
        b.AddRange(Encoding.UTF8.GetBytes(s));
        return b.ToArray();
    }

    static byte[] Join(params byte[][] parts)
    {
        var all = new List<byte>();
        foreach (byte[] p in parts) all.AddRange(p);
        return all.ToArray();
    }

    [Fact]
    public void LoadReadsAMapAndRejectsBadFiles()
    {
        byte[] map = Join(new byte[] { 5 }, System.BitConverter.GetBytes(1), Str("a"), new byte[] { 1, 1 });
        Assert.True(Data.Load(new MemoryStream(File(map))).B("a"));
        Assert.Throws<InvalidDataException>(() => Data.Load(new MemoryStream(File(Join(map, new byte[] { 0 })))));
        Assert.Throws<InvalidDataException>(() => Data.Load(new MemoryStream(File(9))));
        byte[] twice = Join(new byte[] { 5 }, System.BitConverter.GetBytes(2), Str("a"), new byte[] { 0 }, Str("a"), new byte[] { 0 });
        Assert.ThrowsAny<System.ArgumentException>(() => Data.Load(new MemoryStream(File(twice))));
        Assert.Throws<InvalidDataException>(() => Data.Load(new MemoryStream(Encoding.ASCII.GetBytes("VICNAT02\0"))));
    }
}
