// Jobs 1-4 (plugin start, settings, content, character select) through the shared world, and the
// error paths of the start: a failing plugin start and the motion, reanimation and attachment loaders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using StandIn;
using UnityEngine;
using Wish.Quarezo;
using Xunit;

/// <summary>
/// Tests for plugin start, settings, content, lobby and the binary loaders. Tests that change
/// static state, files or the log put them back in a finally block, because the other tests share
/// World.Host.
/// </summary>
public class StartTests
{
    /// <summary>
    /// The real data files sit in the plugin assembly's folder. Each loader test reloads them from
    /// here when it ends, so later tests see the normal data.
    /// </summary>
    static readonly string Folder = Path.GetDirectoryName(typeof(QuarezoPlugin).Assembly.Location);
    /// <summary>
    /// The path is relative to the working directory, and the file is named after the plugin Guid.
    /// The settings test and the corrupt-start test both read it, and the corrupt-start test
    /// rewrites it.
    /// </summary>
    static readonly string Cfg = "BepInEx/config/" + QuarezoPlugin.Guid + ".cfg";
    /// <summary>
    /// The name includes the process id so parallel test runs don't share the file. Write
    /// overwrites this one file on every call, and the second-plugin test also uses the name as a
    /// folder prefix.
    /// </summary>
    static readonly string Scratch = Path.Combine(Path.GetTempPath(), "quarezo-start-" + Environment.ProcessId);
    /// <summary>
    /// These are host events that the mod hooks. The tests require exactly one mod subscriber on
    /// each, which shows that starting a second plugin added no duplicate handlers.
    /// </summary>
    static readonly (Type, string)[] Events = { (typeof(ContentManager), "collectContentPackProviders"), (typeof(RecalculateStatsAPI), "GetStatCoefficients"), (typeof(GlobalEventManager), "onServerDamageDealt") };

    // The mod's own subscribers to a host event (its methods and lambdas).
    static int Mine((Type type, string name) e) =>
        ((Delegate)e.type.GetField(e.name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))?.GetInvocationList()
            .Count(d => d.Method.DeclaringType.FullName.StartsWith(typeof(QuarezoPlugin).FullName)) ?? 0;

    /// <summary>
    /// Turns a load into a comparable string: "ok" on success, otherwise the exception type name, a
    /// colon and its message. Assertions can then match exact error text.
    /// </summary>
    static string Err(Action load)
    {
        try { load(); return "ok"; }
        catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Every call replaces the previous bytes, so each loader call reads only the file just built.
    /// </summary>
    static string Write(byte[] bytes) { File.WriteAllBytes(Scratch, bytes); return Scratch; }

    /// <summary>
    /// Runs the writer against memory and returns all but the last `cut` bytes. For example, cut 4
    /// drops the final float to force an end-of-stream error.
    /// </summary>
    internal static byte[] Bytes(Action<BinaryWriter> write, int cut = 0)
    {
        var m = new MemoryStream();
        // leaveOpen keeps the stream readable after the writer is disposed. Disposing the writer
        // flushes it before Length is read.
        using (var w = new BinaryWriter(m, Encoding.UTF8, true)) write(w);
        return m.ToArray().Take((int)m.Length - cut).ToArray();
    }

    /// <summary>
    /// Writes exactly n floats: the given values first, then zeros. Floats(w, 4, 0, 0, 0, 1) writes
    /// an identity quaternion, and Floats(w, 3) writes three zeros.
    /// </summary>
    static void Floats(BinaryWriter w, int n, params float[] f) { for (int i = 0; i < n; i++) w.Write(i < f.Length ? f[i] : 0f); }

    [Fact]
    public void PluginStartBuildsTheBodyDisplayBuffsAndTokensAndRegisters()
    {
        Host h = World.Host;
        Assert.False(h.Failed);
        Assert.Contains(Log.Lines, l => l.StartsWith("[Info:Quarezo]") && l.Contains("registered"));
        // One subscription per event means the start hooked each event exactly once.
        Assert.All(Events, e => Assert.Equal(1, Mine(e)));
        GameObject body = QuarezoPlugin.BodyPrefab;
        Assert.Equal(200f, body.GetComponent<CharacterBody>().baseMaxHealth);
        Assert.True(body.GetComponent<QuarezoController>() && body.GetComponent<QuarezoReanimationDriver>() && body.GetComponent<QuarezoHybridEffects>());
        // The two-submesh renderer is split into one part per submesh with converted materials.
        var infos = body.transform.GetComponentInChildren<CharacterModel>(true).baseRendererInfos;
        // Two renderer infos in this order show the split happened and the materials were renamed
        // by the conversion.
        Assert.Equal(new[] { "Quarezo_frank_body", "Quarezo_frank_gear" }, infos.Select(i => i.defaultMaterial.name));
        Assert.All(infos, i => Assert.Equal(1, ((SkinnedMeshRenderer)i.renderer).sharedMesh.subMeshCount));
        // The menu display gets the voice component but never the gameplay controller.
        Assert.True(QuarezoPlugin.DisplayPrefab.GetComponent<QuarezoMenuVoice>() && !QuarezoPlugin.DisplayPrefab.transform.GetComponentInChildren<QuarezoController>(true));
        Assert.Same(QuarezoPlugin.AbilityIcons["BATTERY"], QuarezoPlugin.Charge.iconSprite);
        Assert.Equal("Quarezo", Game.Language["WISH_QUAREZO_NAME"]);
    }

    [Fact]
    public void SettingsFileHoldsEveryDefaultAndStoredValuesComeBackByTheRules()
    {
        // Touching the host makes sure the shared plugin has started and written its config before
        // the file is read.
        World.Host.ToString();
        var defaults = new Dictionary<string, string> {
            ["ShowDebugHUD"] = "false", ["BatteryFanHorizontalAngle"] = "30", ["AbilityVoiceVolume"] = "1", ["OriginalSoundVolume"] = "1",
            ["AuraInitialDamageCoefficient"] = "1.2", ["AuraMaximumDamageCoefficient"] = "5", ["AuraRadius"] = "8", ["AuraHealthCostPerSecond"] = "0.015",
            ["BatteryChargeHealthFraction"] = "0.25", ["BatteryDamageCoefficient"] = "6", ["BatteryConeAngle"] = "80", ["ReanimationCooldown"] = "90" };
        string[] lines = File.ReadAllLines(Cfg);
        var file = new Dictionary<string, (string def, string value)>();
        // Each "# Default value: " line is followed by a "key = value" line. Substring(17) strips
        // that 17-character prefix to leave the default.
        for (int i = 0; i + 1 < lines.Length; i++)
            if (lines[i].StartsWith("# Default value: ")) { string[] kv = lines[i + 1].Split(" = "); file[kv[0]] = (lines[i].Substring(17), kv[1]); }
        // The key sets must be equal, so the file has no extra or missing settings.
        Assert.Equal(defaults.Keys.OrderBy(k => k), file.Keys.OrderBy(k => k));
        foreach (var (key, def) in defaults)
            Assert.Equal((def, key == "AbilityVoiceVolume" ? "0.5" : def), file[key]);
        Assert.Equal((30f, 90f, 0.5f), (QuarezoPlugin.BatteryVisualFanAngle.Value, QuarezoPlugin.ReviveSeconds.Value, QuarezoPlugin.AbilityVoiceVolume.Value));
        // The passive description is built from the cooldown setting, so its text shows 90.
        Assert.Contains(">90 second cooldown<", Game.Language["WISH_QUAREZO_PASSIVE_DESC"]);
    }

    [Fact]
    public void ContentLoadingRegistersSurvivorBodySkillsBuffsAndStates()
    {
        World.Host.ToString();
        ContentPack c = Game.Content;
        SurvivorDef survivor = Assert.Single(c.survivorDefs);
        Assert.Same(QuarezoPlugin.BodyPrefab, Assert.Single(c.bodyPrefabs));
        Assert.Same(QuarezoPlugin.BodyPrefab, survivor.bodyPrefab);
        Assert.Same(QuarezoPlugin.DisplayPrefab, survivor.displayPrefab);
        var l = survivor.bodyPrefab.GetComponent<SkillLocator>();
        GenericSkill[] slots = { l.primary, l.secondary, l.utility, l.special };
        // Skill names are checked in slot order: primary, secondary, utility, special.
        Assert.Equal(new[] { "WishQuarezoPISTOL", "WishQuarezoBATTERY", "WishQuarezoJUMPSTART", "WishQuarezoAURA" }, c.skillDefs.Select(s => s.skillName));
        // Each family has a single variant, and the families line up with the skill defs in the
        // same order.
        Assert.Equal(c.skillDefs, c.skillFamilies.Select(f => Assert.Single(f.variants).skillDef));
        Assert.Equal(c.skillDefs, slots.Select(s => s.skillDef));
        BuffDef[] buffs = { QuarezoPlugin.Charge, QuarezoPlugin.Aura, QuarezoPlugin.Recovery, QuarezoPlugin.Reanimating, QuarezoPlugin.ReviveCooldown };
        // Only the entries from index 4 on are compared; the first four buff defs are not checked
        // here.
        Assert.Equal(c.buffDefs.Skip(4), buffs);
        Assert.Equal(new[] { typeof(PistolState), typeof(PainBatteryState), typeof(JumpstartState), typeof(AuraToggleState), typeof(ReanimateState) }, c.entityStateTypes);
    }

    [Fact]
    public void LobbyShowsTheAnimatedDisplayAndPutsThePortraitOnTheIcon()
    {
        Host h = World.Host;
        try
        {
            // Showing the lobby changes the shared world, so the finally block rebuilds it with
            // World.Fresh.
            GameObject display = Game.ShowLobby(h.Survivor);
            Transform spine = display.GetComponentsInChildren<Transform>(true).First(t => t.name == "spine_1");
            // The spine rotation is sampled after 0.3 s and again after a further 0.5 s. A forward
            // vector that moved by more than 1e-3 shows the idle clip is playing.
            Engine.Run(0.3f);
            Quaternion before = spine.localRotation;
            Engine.Run(0.5f);
            Assert.True((before * Vector3.forward - spine.localRotation * Vector3.forward).magnitude > 1e-3f);
            // The status names the clip and the bone count out of 159 the player reports.
            Assert.Equal("no owner weapon_stand_idle " + QuarezoMotionLibrary.Bones.Length + "/159", display.GetComponent<QuarezoMotionPlayer>().Status);
            Assert.Equal(2, display.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length);
            var icon = Assert.Single(UnityEngine.Object.FindObjectsOfType<SurvivorIconController>());
            // Portrait is a Unity object, so its truth test passes only if it exists and has not
            // been destroyed.
            Assert.True(QuarezoPlugin.Portrait);
            Assert.Same(QuarezoPlugin.Portrait.texture, icon.survivorIcon.texture);
        }
        finally { World.Fresh(); }
    }

    // A second plugin from a temp folder: it binds the config, fails on the first missing or corrupt
    // file, and leaves the running world as it was.
    [Fact]
    public void StartWithAMissingOrCorruptFileLogsFailureAndRegistersNothing()
    {
        World.Host.ToString();
        // The second plugin loads from dir. The config text is saved so the finally block can
        // restore it.
        string dir = Scratch + "-plugin", text = File.ReadAllText(Cfg);
        // These are all mutable static fields of the plugin. The second plugin overwrites them, so
        // their values are saved and written back at the end.
        FieldInfo[] fields = typeof(QuarezoPlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Where(f => !f.IsLiteral && !f.IsInitOnly).ToArray();
        object[] saved = fields.Select(f => f.GetValue(null)).ToArray();
        // Lines logged after this count are removed at the end, so other tests don't see the
        // failure messages.
        int lines = Log.Lines.Count;
        void Start(string reason)
        {
            // Only lines logged during this start are searched for the failure reason.
            int from = Log.Lines.Count;
            var plugin = Game.LoadPlugin<QuarezoPlugin>(dir + "/Quarezo.dll");
            // Even a start that fails adds exactly one selection portrait component.
            Assert.Single(plugin.GetComponents<QuarezoSelectionPortrait>());
            UnityEngine.Object.DestroyImmediate(plugin);
            var log = Log.Lines.Skip(from).ToList();
            Assert.Contains(log, l => l.Contains("QUAREZO INITIALIZATION FAILED") && l.Contains(reason));
            Assert.DoesNotContain(log, l => l.Contains("registered"));
            Assert.All(Events, e => Assert.Equal(1, Mine(e)));
            // The skill list still has its four entries from the shared start.
            Assert.Equal(4, QuarezoPlugin.Skills.Count);
        }
        try
        {
            Directory.CreateDirectory(dir);
            // 45 and 120 are not the values the plugin rewrites, so they must survive the start
            // unchanged.
            File.WriteAllText(Cfg, "[Visuals]\nBatteryFanHorizontalAngle = 45\n[Balance]\nReanimationCooldown = 120\n");
            // The empty folder fails first, on the missing asset bundle.
            Start("victorassets");
            // Only the exact values 50 and 240 are rewritten.
            Assert.Equal((45f, 120f), (QuarezoPlugin.BatteryVisualFanAngle.Value, QuarezoPlugin.ReviveSeconds.Value));
            // With the bundle present, the eight-byte motion file with the other magic becomes the
            // first bad file.
            File.Copy(Path.Combine(Folder, "victorassets"), Path.Combine(dir, "victorassets"), true);
            File.WriteAllText(Path.Combine(dir, "quarezo_motion.bin"), "VICMOT02");
            Start("Invalid Quarezo motion file");
        }
        finally
        {
            // Restores the statics, the config, the log and the motion library that the second
            // plugin may have replaced, then removes the plugin folder.
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
            File.WriteAllText(Cfg, text);
            // Removes every line logged since the test began, while holding a lock on the list.
            lock (Log.Lines) Log.Lines.RemoveRange(lines, Log.Lines.Count - lines);
            QuarezoMotionLibrary.Load(Path.Combine(Folder, "quarezo_motion.bin"));
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// The six clip names are written first in every test file. Motion(clips: 5) leaves out the
    /// last one.
    /// </summary>
    static readonly string[] Required = { "reload_idle", "reload_run", "ability_jumpstart_no_path", "weapon_stand_idle", "weapon_run_n", "out_of_combat_run_n" };

    /// <summary>
    /// File layout: eight-byte magic, bone count, length-prefixed bone names, clip count. Each clip
    /// then has a name, the float 1, a frame count and frames × bones × 10 floats. The defaults
    /// build a file that loads.
    /// </summary>
    static string Motion(string magic = "VICMOT01", int bones = 1, int clips = 6, int frames = 2, int cut = 0) =>
        Err(() => QuarezoMotionLibrary.Load(Write(Bytes(w =>
        {
            w.Write(Encoding.ASCII.GetBytes(magic)); w.Write(bones);
            for (int i = 0; i < bones; i++) w.Write("b" + i);
            w.Write(clips);
            // Clips past the sixth are named "extra" plus their index.
            for (int c = 0; c < clips; c++) { w.Write(c < 6 ? Required[c] : "extra" + c); w.Write(1f); w.Write(frames); Floats(w, frames * bones * 10); }
        }, cut))));

    [Fact]
    public void MotionFileRejectsBadMagicCountsAndTruncation()
    {
        try
        {
            // 2048 bones and seven clips load, while 2049 bones is rejected below, so 2048 is the
            // highest bone count accepted.
            Assert.Equal("ok", Motion(bones: 2048, clips: 7));
            Assert.True(QuarezoMotionLibrary.Ready && QuarezoMotionLibrary.Clips.Count == 7);
            Assert.Equal("InvalidDataException: Invalid Quarezo motion file.", Motion("VICMOT02"));
            Assert.All(new[] { Motion(bones: 0), Motion(bones: 2049) }, e => Assert.Equal("InvalidDataException: Invalid bone count.", e));
            Assert.All(new[] { Motion(clips: 0), Motion(clips: 513) }, e => Assert.Equal("InvalidDataException: Invalid clip count.", e));
            Assert.All(new[] { Motion(frames: 1), Motion(frames: 10001) }, e => Assert.Equal("InvalidDataException: Invalid motion clip.", e));
            Assert.StartsWith("EndOfStreamException", Motion(cut: 4));
            // A file missing a required clip fails with a message telling the user to update the
            // data file.
            Assert.Contains("requires the updated quarezo_motion.bin", Motion(clips: 5));
        }
        finally { QuarezoMotionLibrary.Load(Path.Combine(Folder, "quarezo_motion.bin")); File.Delete(Scratch); }
    }

    /// <summary>
    /// Bone records hold a name, a parent index of i - 1 (so bone 0 gets -1), a zero position, an
    /// identity rotation, unit scale and an identity 4×4 matrix. Each mesh holds a name, its
    /// vertices with weights, and its indices.
    /// </summary>
    static string Reanimation(string magic = "VICREV01", int bones = 2, int meshes = 1, int vertices = 3, int indices = 3, int frames = 2, int cut = 0) =>
        Err(() => QuarezoReanimationData.Load(Write(Bytes(w =>
        {
            w.Write(Encoding.ASCII.GetBytes(magic)); w.Write(bones);
            for (int i = 0; i < bones; i++) { w.Write("r" + i); w.Write(i - 1); Floats(w, 3); Floats(w, 4, 0, 0, 0, 1); Floats(w, 3, 1, 1, 1); Floats(w, 16, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1); }
            w.Write(meshes);
            for (int m = 0; m < meshes; m++)
            {
                w.Write("slot"); w.Write(vertices);
                // Each vertex is written as eight floats starting with v, four zero bone indices,
                // and four weights with 1 first.
                for (int v = 0; v < vertices; v++) { Floats(w, 8, v); for (int k = 0; k < 4; k++) w.Write(0); Floats(w, 4, 1); }
                // Math.Max avoids a modulo by zero when the vertex count is 0.
                w.Write(indices); for (int i = 0; i < indices; i++) w.Write(i % Math.Max(1, vertices));
            }
            // A zero float and a frame count come before frames × bones × 10 floats.
            w.Write(0f); w.Write(frames); Floats(w, frames * bones * 10);
        }, cut))));

    [Fact]
    public void ReanimationFileRejectsBadMagicCountsAndTruncation()
    {
        try
        {
            // 512 bones and 32 meshes load, while 513 and 33 are rejected below, so these are the
            // upper bounds.
            Assert.Equal("ok", Reanimation(bones: 512, meshes: 32));
            Assert.Equal((512, 32, 2), (QuarezoReanimationData.Names.Length, QuarezoReanimationData.Meshes.Length, QuarezoReanimationData.FrameCount));
            // The triangle indices read back as 0, 1, 2.
            Assert.Equal(new[] { 0, 1, 2 }, QuarezoReanimationData.Meshes[0].triangles);
            Assert.Equal("InvalidDataException: Invalid reanimation model", Reanimation("VICREV02"));
            var cases = new Dictionary<string, string[]> {
                ["Invalid effect skeleton"] = new[] { Reanimation(bones: 0), Reanimation(bones: 513) },
                ["Invalid mesh count"] = new[] { Reanimation(meshes: 0), Reanimation(meshes: 33) },
                ["Invalid vertex count"] = new[] { Reanimation(vertices: 0) },
                ["Invalid triangles"] = new[] { Reanimation(indices: 0), Reanimation(indices: 4) },
                ["Invalid effect clip"] = new[] { Reanimation(frames: 1), Reanimation(frames: 10001) } };
            // Every case listed under a message must fail with exactly that message.
            foreach (var (message, errors) in cases) Assert.All(errors, e => Assert.Equal("InvalidDataException: " + message, e));
            Assert.StartsWith("EndOfStreamException", Reanimation(cut: 4));
        }
        finally { QuarezoReanimationData.Load(Path.Combine(Folder, "quarezo_reanimation.bin")); File.Delete(Scratch); }
    }

    // One VICNAT01 value: bool, number, string, list (object[]) or map (tuples of key and value).
    internal static void Nat(BinaryWriter w, object v)
    {
        // Each value is a tag byte from 1 to 5 followed by its payload. Strings carry an int byte
        // count, not BinaryWriter's own prefix. Only doubles are written as numbers; other types,
        // such as int, match no case and write nothing.
        switch (v)
        {
            case bool b: w.Write((byte)1); w.Write(b); break;
            case double d: w.Write((byte)2); w.Write(d); break;
            case string s: w.Write((byte)3); w.Write(Encoding.UTF8.GetByteCount(s)); w.Write(Encoding.UTF8.GetBytes(s)); break;
            case object[] list: w.Write((byte)4); w.Write(list.Length); foreach (object o in list) Nat(w, o); break;
            case (string, object)[] map: w.Write((byte)5); w.Write(map.Length); foreach (var (k, o) in map) { Nat(w, k); Nat(w, o); } break;
        }
    }

    /// <summary>
    /// Builds a file with one socket, "sock", holding one influence per given bone name. Each
    /// influence has offset (1,0,0), an identity rotation and weight 1. The file is written after
    /// the VICNAT01 magic, and its path is returned.
    /// </summary>
    static string Attachments(params string[] bones)
    {
        // Repeats a value once per bone so every per-influence array matches the influence count.
        object[] Each(object o) => bones.Select(_ => o).ToArray();
        // The count is a double because Nat encodes numbers only as doubles.
        var socket = new (string, object)[] { ("m_nInfluences", (double)bones.Length), ("m_influenceNames", bones.Cast<object>().ToArray()), ("m_bInfluenceRootTransform", Each(false)),
            ("m_vInfluenceOffsets", Each(new object[] { 1.0, 0.0, 0.0 })), ("m_vInfluenceRotations", Each(new object[] { 0.0, 0.0, 0.0, 1.0 })), ("m_influenceWeights", Each(1.0)), ("m_bIgnoreRotation", false) };
        return Write(Bytes(w => { w.Write(Encoding.ASCII.GetBytes("VICNAT01")); Nat(w, new[] { ("sock", (object)socket) }); }));
    }

    static string Socket(params string[] bones)
    {
        // The root gets child transforms "a" and "b", so only those names can resolve as bones.
        var go = new GameObject("root");
        try
        {
            new GameObject("a").transform.SetParent(go.transform, false);
            new GameObject("b").transform.SetParent(go.transform, false);
            QuarezoNativeAttachments.Load(Attachments(bones));
            var attachments = go.AddComponent<QuarezoNativeAttachments>();
            string result = Err(() => attachments.Bind(go.AddComponent<QuarezoVisual>()));
            // The result is the bind outcome, then " bound" if the socket can be found, then the
            // count of created NativeAttachment_ transforms.
            return result + (attachments.Find("sock") ? " bound" : "") + " " + go.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("NativeAttachment_"));
        }
        finally { UnityEngine.Object.DestroyImmediate(go); }
    }

    [Fact]
    public void AttachmentsBindOneToThreeInfluencesOnModelBonesOnly()
    {
        try
        {
            // The last number in each expected string is the transform count. Three influences
            // bind and create one attachment, four create none, and the unknown bone still leaves
            // one attachment transform.
            Assert.Equal("ok bound 1", Socket("a", "b", "a"));
            Assert.Equal("NotSupportedException: Attachment influence count 0", Socket("a", "b", "a", "b"));
            Assert.Equal("InvalidOperationException: Missing source attachment bone: nope 1", Socket("nope"));
        }
        finally { QuarezoNativeAttachments.Load(Path.Combine(Folder, "native-attachments.bytes")); File.Delete(Scratch); }
    }

}
