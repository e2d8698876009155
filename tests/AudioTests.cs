// Job 16, audio: the WAV loader, the PCM mixer, a voice's gain and pan, and the driver's lines.
// The output device opens only on Windows; where a test needs one, an unopened WaveOutEvent is put
// in QuarezoAudio's private `output` (the code has no internal seam for it) and the test's own
// QuarezoPcmMixer.Read calls stand in for the device's audio thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using StandIn;
using UnityEngine;
using Wish.Quarezo;
using Xunit;

public class AudioTests
{
    /// <summary>
    /// Both private fields read below are static, so the target passed to GetValue and SetValue is
    /// null.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
    static readonly FieldInfo Output = typeof(QuarezoAudio).GetField("output", Private);
    /// <summary>
    /// Looked up on every access, so each test sees whichever mixer QuarezoAudio holds at that
    /// moment.
    /// </summary>
    static QuarezoPcmMixer Mixer => (QuarezoPcmMixer)typeof(QuarezoAudio).GetField("mixer", Private).GetValue(null);
    static string AudioDir => Path.Combine(Path.GetDirectoryName(typeof(QuarezoPlugin).Assembly.Location), "audio");

    /// <summary>
    /// Builds a WAV in memory with a PCM fmt chunk for the given channels, rate and bits, an
    /// optional LIST chunk padded to even length, and a data chunk whose size field is the real
    /// length unless declared overrides it to fake truncation.
    /// </summary>
    static byte[] Wav(short channels, int rate, short bits, byte[] data, int declared = -1, byte[] extra = null)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        if (extra != null) { w.Write("LIST"u8); w.Write(extra.Length); w.Write(extra); if (extra.Length % 2 == 1) w.Write((byte)0); }
        w.Write("data"u8); w.Write(declared < 0 ? data.Length : declared); w.Write(data);
        return m.ToArray();
    }

    [Fact]
    public void LoaderKeepsMono16Bit44kAndRejectsOtherFormatsAndTruncation()
    {
        _ = World.Host;
        int n = Directory.GetFiles(AudioDir, "*.wav").Length;
        Assert.True(n >= 20);
        Assert.Equal(n + " clips loaded", QuarezoAudio.Status); // from the plugin's start
        // A GUID-named folder keeps these files apart from the shipped clips and from other runs.
        string dir = Path.Combine(Path.GetTempPath(), "quarezo-audio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        byte[] pcm = { 0, 0x40, 0, 0x80, 0xFF, 0x7F, 0, 0 };
        File.WriteAllBytes(Path.Combine(dir, "stereo.wav"), Wav(2, 44100, 16, pcm));
        File.WriteAllBytes(Path.Combine(dir, "eight.wav"), Wav(1, 44100, 8, pcm));
        File.WriteAllBytes(Path.Combine(dir, "slow.wav"), Wav(1, 22050, 16, pcm));
        // Declares 1000 data bytes but carries only the eight in pcm, so the loader must report
        // truncation.
        File.WriteAllBytes(Path.Combine(dir, "cut.wav"), Wav(1, 44100, 16, pcm, declared: 1000));
        // Accepted: replaces a placeholder clip of the same name (an odd-sized chunk is padded).
        File.WriteAllBytes(Path.Combine(dir, "frank_select_01.wav"), Wav(1, 44100, 16, pcm, extra: new byte[] { 1, 2, 3 }));
        // Remembers the log's length so only the lines written by this Load are compared.
        int start = Log.Lines.Count;
        try
        {
            QuarezoAudio.Load(dir);
            // The count is still n: the one accepted file only replaces a clip of the same name,
            // and the four rejected files add nothing.
            var expected = new[] { "[Info] Quarezo: loaded " + n + " original audio clips.",
                "[Warning] Quarezo audio: cut.wav: Truncated WAV", "[Warning] Quarezo audio: eight.wav: Expected PCM16 WAV",
                "[Warning] Quarezo audio: slow.wav: Expected PCM16 WAV", "[Warning] Quarezo audio: stereo.wav: Expected PCM16 WAV" };
            // Sorted ordinally so the assertion does not depend on the order in which the folder's
            // files are read.
            Assert.Equal(expected, Log.Lines.Skip(start).OrderBy(l => l, StringComparer.Ordinal));
            var clips = (Dictionary<string, float[]>)typeof(QuarezoAudio).GetField("clips", Private).GetValue(null);
            // Each 16-bit sample becomes its value divided by 32768, so the largest positive
            // sample stays just under 1 while the most negative gives exactly -1.
            Assert.Equal(new[] { 0.5f, -1f, 32767f / 32768f, 0f }, clips["frank_select_01"]);
        }
        finally
        {
            start = Log.Lines.Count;
            QuarezoAudio.Load(AudioDir); // restores the placeholder select clip
            Directory.Delete(dir, true);
        }
        Assert.Equal(new[] { "[Info] Quarezo: loaded " + n + " original audio clips." }, Log.Lines.Skip(start));
    }

    [Fact]
    public void MixerSumsIntoStereoClampsLoopsAndDropsEndedOrStoppedVoices()
    {
        World.Fresh();
        var made = new List<QuarezoAudioVoice>();
        QuarezoAudioVoice Voice(float[] s, float l, float r, bool loop = false)
        {
            var v = new GameObject("test voice").AddComponent<QuarezoAudioVoice>();
            v.Samples = s; v.Left = l; v.Right = r; v.Loop = loop;
            made.Add(v);
            return v;
        }
        try
        {
            var mixer = new QuarezoPcmMixer();
            var once = Voice(new[] { .25f, .5f, .75f }, 1f, .5f);
            var loop = Voice(new[] { .5f, -.5f }, 1f, 1f, loop: true);
            var right = Voice(new[] { -.75f, -.75f, -.75f, -.75f, -.75f }, 0f, 1f);
            var stopped = Voice(new[] { 1f, 1f, 1f, 1f, 1f }, 1f, 1f);
            stopped.Stopped = true;
            foreach (var v in made) mixer.Add(v);
            // The 7s sit before the offset and must survive; the 9s are overwritten, not added to.
            float[] buffer = { 7, 7, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9 };
            // Ten floats from offset 2 are five stereo frames.
            Assert.Equal(10, mixer.Read(buffer, 2, 10));
            // Left then right per frame, skipping the stopped voice: frame 0 is .25+.5 = .75 and
            // .125+.5-.75 = -.125; frame 2's left 1.25 clamps to 1; frame 3, with once spent, has
            // right -.5-.75 clamped to -1.
            Assert.Equal(new[] { 7f, 7f, .75f, -.125f, 0f, -1f, 1f, .125f, -.5f, -1f, .5f, -.25f }, buffer);
            // once ran dry inside the read; right used exactly its five samples and is marked
            // stopped only on the next read.
            Assert.True(once.Stopped);
            Assert.False(loop.Stopped || right.Stopped);
            buffer = new float[4];
            mixer.Read(buffer, 0, 4);
            // Only the loop is left: it resumes at its second sample, -.5, then wraps to .5.
            Assert.Equal(new[] { -.5f, -.5f, .5f, .5f }, buffer);
            Assert.True(right.Stopped);
            Engine.Frame();
            // After a frame every stopped voice tests false as a destroyed object, while the loop
            // remains.
            Assert.False(once || right || stopped);
            Assert.True(loop);
        }
        finally { foreach (var v in made) if (v) UnityEngine.Object.DestroyImmediate(v.gameObject); }
    }

    [Fact]
    public void VoiceGainFollowsSettingAndConsoleVolumesFadesWithDistanceAndPansByCameraRight()
    {
        World.Fresh();
        Transform cam = Camera.main.transform;
        cam.rotation = Quaternion.Euler(0f, 90f, 0f); // right is world -Z: pan must follow the camera
        // These console variables and the plugin setting are saved just below so the finally block
        // can restore them for other tests.
        var master = RoR2.Console.instance.FindConVar("volume_master");
        var sfx = RoR2.Console.instance.FindConVar("volume_sfx");
        (string m, string s, float setting) old = (master.value, sfx.value, QuarezoPlugin.AudioVolume.Value);
        var made = new List<QuarezoAudioVoice>();
        QuarezoAudioVoice Voice(Vector3 offset, bool spatial = true)
        {
            var v = new GameObject("test voice").AddComponent<QuarezoAudioVoice>();
            v.transform.position = cam.position + offset; v.BaseVolume = 1f; v.Spatial = spatial;
            made.Add(v);
            return v;
        }
        try
        {
            var near = Voice(cam.right * 3f);
            var left = Voice(-cam.right * 3f);
            var mid = Voice(cam.forward * 24.5f);
            var far = Voice(cam.forward * 45f);
            var flat = Voice(cam.forward * 100f, spatial: false);
            QuarezoPlugin.AudioVolume.Value = .5f; master.value = "50"; sfx.value = "250";
            // The wait lets the voices recompute their gains from the new settings.
            World.Host.Execute("wait 0.25");
            const float gain = .25f; // 0.5 × 50% × (250% clamped to 100%)
            // For each voice the squares of the two sides sum to its gain squared, here .125+.875
            // = 1 times gain², so panning splits power, not amplitude.
            Assert.Equal(gain * MathF.Sqrt(.125f), near.Left, 4);
            Assert.Equal(gain * MathF.Sqrt(.875f), near.Right, 4);
            Assert.Equal((near.Right, near.Left), (left.Left, left.Right));
            // At 24.5 units ahead the voice is centred and at half gain, each side .5 × sqrt(.5)
            // of the shared gain.
            Assert.Equal(gain * .5f * MathF.Sqrt(.5f), mid.Left, 4);
            Assert.Equal(mid.Left, mid.Right, 4);
            // 45 units ahead is out of hearing: both sides are zero.
            Assert.Equal(0f, far.Left + far.Right, 6);
            // A non-spatial voice ignores its 100-unit distance and sits at the centre, sqrt(.5)
            // per side.
            Assert.Equal(gain * MathF.Sqrt(.5f), flat.Left, 4);
            master.value = "0";
            World.Host.Execute("wait 0.25");
            Assert.Equal((0f, 0f), (near.Left, flat.Right));
        }
        finally
        {
            (master.value, sfx.value, QuarezoPlugin.AudioVolume.Value) = old;
            World.Host.Execute("wait 0.25"); // the shared gain is read again before the voices go
            foreach (var v in made) if (v) UnityEngine.Object.DestroyImmediate(v.gameObject);
        }
    }

    /// <summary>
    /// Names of the body's voices with the shared prefix removed, sorted so tests can compare whole
    /// arrays.
    /// </summary>
    static string[] Lines(CharacterBody body) => body.GetComponentsInChildren<QuarezoAudioVoice>()
        .Select(v => v.name.Replace("Quarezo original audio ", "")).OrderBy(s => s, StringComparer.Ordinal).ToArray();

    [Fact]
    public void DriverStartsAndStopsLinesAndLoopsOnAuraAndJumpstartEdges()
    {
        CharacterBody body = World.Fresh();
        Host h = World.Host;
        Assert.Null(QuarezoAudio.Play(body.gameObject, "frank_select_")); // no device here
        Assert.Empty(Lines(body));
        // Puts an unopened device object into the private field; from here on Play creates voices.
        Output.SetValue(null, Activator.CreateInstance(Output.FieldType));
        try
        {
            h.Execute("press special"); h.Execute("wait 0.1");
            // One special press starts three voices: the cast line, the aura loop and a power
            // line.
            Assert.Equal(new[] { "frank_pain_aura_cast_", "frank_pain_aura_lp_", "frank_use_power3_" }, Lines(body));
            Assert.Equal(.85f * .5f, body.GetComponentsInChildren<QuarezoAudioVoice>().Single(v => v.name.EndsWith("power3_")).BaseVolume, 4);
            h.Execute("press utility"); h.Execute("wait 0.1"); // the new line cuts off the earlier one
            Assert.Equal(new[] { "frank_jumpstart_buff_active_", "frank_jumpstart_cast_", "frank_pain_aura_cast_", "frank_pain_aura_lp_", "frank_use_power2_" }, Lines(body));
            // 44100 stereo frames, one second at the clips' 44.1 kHz rate.
            var second = new float[2 * 44100];
            Mixer.Read(second, 0, second.Length); // one-shots (0.2 s) end, loops go on
            // The second half is still nonzero because the loops keep playing after the 0.2 s
            // one-shots end.
            Assert.Contains(second.Skip(second.Length / 2), x => x != 0f);
            h.Execute("wait 0.3"); // Jumpstart's state (0.4 s) is over before the next press
            Assert.Equal(new[] { "frank_jumpstart_buff_active_", "frank_pain_aura_lp_" }, Lines(body));
            h.Execute("press special"); h.Execute("wait 5"); // aura off, Jumpstart (4.5 s) expires
            Assert.False(body.HasBuff(QuarezoPlugin.Aura) || body.HasBuff(QuarezoPlugin.Recovery));
            Assert.Equal(new[] { "frank_jumpstart_buff_expire_", "frank_pain_aura_deactivate_" }, Lines(body));
            // Two more seconds drain the closing one-shots, so the last read must be silent.
            Mixer.Read(second, 0, second.Length);
            Mixer.Read(second, 0, second.Length);
            Assert.All(second, x => Assert.Equal(0f, x)); // loops dropped, closing lines ended
        }
        finally { QuarezoAudio.Shutdown(); }
        // Shutdown clears the device field, so later tests run without one again.
        Assert.Null(Output.GetValue(null));
    }
}
