// Jobs 12–15 (issue 5) through the host: the debug HUD, the battery icon, the model animation and
// the native particle effects; then the rules they rest on. Quarezo: 200 health, 20 armor (a hit of
// X deals X/1.2), so a hit of 30 is half a charge.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Wish.Quarezo;
using Wish.Quarezo.Native;
using Xunit;
using Object = UnityEngine.Object;

public class PresentationTests
{
    /// <summary>
    /// Name prefix of the effect objects that the presentation tests look for.
    /// </summary>
    const string Frank = "Quarezo original frank_";
    /// <summary>
    /// Colour the battery icon gives the secondary skill's icon.
    /// </summary>
    static readonly Color Dark = new Color(.22f, .25f, .23f, 1f);
    static Host H => World.Host;
    /// <summary>
    /// Checks objects alive now, unlike Engine.Created, which also keeps destroyed ones.
    /// </summary>
    static bool Alive(string name) => Engine.Live.Any(g => g.name == name);
    /// <summary>
    /// Counts recorded draw calls for a material; calls without a material are skipped.
    /// </summary>
    static int Draws(string material) => Graphics.Calls.Count(c => c.material && c.material.name == material);
    /// <summary>
    /// Column 3 of a draw matrix is its translation, so this asks whether anything was drawn within
    /// 1.5 of the point.
    /// </summary>
    static bool DrawsNear(Vector3 at) => Graphics.Calls.Any(c => ((Vector3)c.matrix.GetColumn(3) - at).magnitude < 1.5f);
    /// <summary>
    /// Rotation angle in degrees, 2·acos(|w|). The abs makes q and −q equal, and the min stops
    /// rounding past 1. For example, 90° about Y has w ≈ 0.707 and gives 90.
    /// </summary>
    static float Turn(Quaternion q) => (float)(2 * Math.Acos(Math.Min(1, Math.Abs(q.w))) * 180 / Math.PI);
    /// <summary>
    /// Inactive children are searched too.
    /// </summary>
    static Transform Find(Component root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    static Data Map(params object[] kv) => World.Map(kv);

    [Fact]
    public void DebugHudShowsTheStateOnlyWhenSwitchedOn()
    {
        World.Fresh();
        World.Enemy(0, 5);
        H.Wait(0.1f);
        // With the setting off, no HUD box is drawn.
        Assert.Empty(GUI.Boxes);
        QuarezoPlugin.DebugHud.Value = true;
        try
        {
            // A hit of 30 is half a charge, so the box reads 50%.
            H.Hurt(30);
            H.Execute("press special");
            H.Wait(0.5f);
            string box = Assert.Single(GUI.Boxes);
            foreach (string part in new[] { "QUAREZO v0.2.10 | Aura enabled\n", "PAIN BATTERY 50%  |  AURA ON\nREANIMATION READY\n",
                "ANIM: bound weapon_stand_idle", " | Aura targets: 1 | FX: " + QuarezoVfx.ShaderStatus + "\nAUDIO: " + QuarezoAudio.Status })
                Assert.Contains(part, box);
            H.Hurt(1000);
            H.Wait(0.5f);
            // The lethal hit turns the aura off and starts reanimation.
            Assert.Contains("AURA OFF\nREANIMATION REANIMATING\n", Assert.Single(GUI.Boxes));
            H.Wait(3);
            // About 4 s into the 90 s cooldown, 86–89 s remain.
            Assert.Matches("REANIMATION 8[6-9]s\n", Assert.Single(GUI.Boxes));
        }
        finally { QuarezoPlugin.DebugHud.Value = false; }
        // One frame after switching off, the box is gone.
        H.Wait(1 / 60f);
        Assert.Empty(GUI.Boxes);
    }

    [Fact]
    public void BatteryIconDarkensTheSecondaryIconAndFillsWithTheCharge()
    {
        World.Fresh();
        H.Wait(0.1f);
        SkillIcon[] icons = HUD.readOnlyInstanceList.First().skillIcons;
        // Only the secondary slot gets the battery: the other icons have no component and stay
        // white.
        foreach (int i in new[] { 0, 2, 3 })
        {
            Assert.Null(icons[i].GetComponent<QuarezoBatteryIcon>());
            Assert.Equal(Color.white, icons[i].iconImage.color);
        }
        Assert.Equal(Dark, icons[1].iconImage.color);
        Image fill = Find(icons[1], "QuarezoBatteryIconFill").GetComponent<Image>();
        // With no charge the fill is hidden.
        Assert.False(fill.enabled);
        H.Hurt(30);
        H.Wait(1);
        // The fill reuses the secondary's sprite and fills upward from the bottom.
        Assert.Equal((Image.Type.Filled, Image.FillMethod.Vertical, 0, icons[1].iconImage.sprite), (fill.type, fill.fillMethod, fill.fillOrigin, fill.sprite));
        Assert.Equal(.5f, fill.fillAmount, 2);
        Assert.True(fill.enabled);
        // A partial charge has green at .92, while a full one has 1.
        Assert.Equal(.92f, fill.color.g);
        H.Hurt(30);
        H.Wait(1);
        Assert.Equal((1f, 1f), (fill.fillAmount, fill.color.g));
        H.Execute("press secondary");
        H.Wait(0.4f);
        // By 0.4 s the discharge has landed, so the fill is empty and hidden.
        Assert.Equal((0f, false), (fill.fillAmount, fill.enabled));
    }

    [Fact]
    public void MotionPlayerPosesIdleRunRecoilReloadAndActionsDifferently()
    {
        CharacterBody body = World.Fresh();
        QuarezoVisual visual = body.GetComponent<QuarezoController>().Visual;
        Transform[] bones = { Find(visual, "leg_upper_L"), Find(visual, "arm_upper_R"), Find(visual, "arm_lower_L") };
        // The Animator is off, so bone poses come from the motion player alone.
        Assert.False(visual.GetComponent<Animator>().enabled);
        // The largest turn of each bone away from its rest pose over `frames`, running `line` each frame.
        float[] Turns(string line, int frames)
        {
            var max = new float[bones.Length];
            for (int f = 0; f < frames; f++)
            {
                H.Execute(line);
                for (int i = 0; i < bones.Length; i++) max[i] = Math.Max(max[i], Turn(bones[i].localRotation));
            }
            return max;
        }
        H.Wait(0.5f);
        // Standing, no tracked bone turns as much as 1°.
        Assert.All(Turns("wait 0.01", 60), a => Assert.True(a < 1f, "standing: " + a));
        Assert.StartsWith("bound weapon_stand_idle", visual.Status);
        H.Execute("move 0 1");
        H.Wait(0.3f);
        float[] run = Turns("wait 0.01", 60);
        Assert.StartsWith("bound weapon_run_n", visual.Status);
        // Running swings the left upper leg past 15° while the left lower arm stays still.
        Assert.True(run[0] > 15f && run[2] < 1f, "running: " + string.Join(", ", run));
        H.Execute("move 0 0");
        H.Wait(1);
        float[] shooting = Turns("press primary 0.01", 60);
        // Shooting while standing moves the right upper arm but not the leg.
        Assert.True(shooting[0] < 1f && shooting[1] > 3f, "shooting: " + string.Join(", ", shooting));
        // Fires until the magazine is empty so the reload pose plays; the cap of 600 prevents a
        // hang.
        for (int i = 0; i < 600 && body.skillLocator.primary.stock > 0; i++) H.Execute("press primary 0.01");
        float[] reload = Turns("wait 0.01", 60);
        Assert.EndsWith(" reload 18/159", visual.Status);
        // The reload moves the left lower arm past 30° with the leg still.
        Assert.True(reload[0] < 1f && reload[2] > 30f, "reloading: " + string.Join(", ", reload));
        H.Wait(0.5f);
        // Cleared so that only objects spawned by Jumpstart are checked.
        Engine.Created.Clear();
        H.Execute("press utility");
        float[] action = Turns("wait 0.01", 40);
        Assert.True(action[0] > 15f, "jumpstart action: " + string.Join(", ", action));
        Assert.Contains(Engine.Created, g => g.name == "Quarezo original particles/abilities/frank/frank_shock_projectile_impact.vpcf");
    }

    [Fact]
    public void NativeEffectsDrawFollowTheirCallersAndAreDestroyed()
    {
        // Only log lines written after this count are checked at the end.
        int logged = Log.Lines.Count;
        CharacterBody body = World.Fresh();
        World.Enemy(0, 6);
        H.Wait(0.2f);
        QuarezoVisual visual = body.GetComponent<QuarezoController>().Visual;
        Assert.NotNull(visual.GetComponent<QuarezoNativeAmbient>());
        Assert.True(Draws("Original C_OP_RenderSprites") > 0, "ambient coil");

        // A hit of 60 fills the battery, which spawns the ready effect.
        H.Hurt(60);
        H.Wait(0.1f);
        Assert.True(Alive(Frank + "shock_target_ready_buff"));
        H.Execute("press secondary");
        H.Wait(0.1f);
        Assert.True(Alive(Frank + "shock_cast") && Alive(Frank + "shock_cast_build"));
        H.Wait(0.3f);
        // Seven rope objects exist about 0.4 s after casting.
        Assert.Equal(7, Engine.Live.Count(g => g.name == "Quarezo native frank_shock_projectile_rope"));
        Assert.Contains(Graphics.Calls, c => c.mesh.name == "frank_shock_projectile_trail native rope");
        Assert.True(Alive(Frank + "shock_debuff") && Alive(Frank + "shock_projectile_impact"));
        H.Wait(3);
        // Three seconds later every shock effect and native object is gone.
        Assert.DoesNotContain(Engine.Live, g => g.name.StartsWith(Frank + "shock") || g.name.StartsWith("Quarezo native"));

        H.Execute("press utility");
        H.Wait(0.5f);
        Assert.True(Alive(Frank + "jumpstart_buff"));
        H.Execute("press special");
        H.Wait(0.5f);
        Assert.True(Alive(Frank + "painaura_aura") && Alive(Frank + "painaura_aura_debuff"));
        // The aura ring and the body mist each draw exactly once.
        Assert.True(Draws("Original C_OP_RenderRopes") == 1 && Draws("Quarezo faint body mist") == 1, "aura ring and mist");
        LineRenderer[] arcs = body.GetComponentsInChildren<LineRenderer>(true);
        // The body holds 16 arc lines, and only two are enabled during the aura.
        Assert.Equal(16, arcs.Length);
        Assert.Equal(2, arcs.Count(a => a.enabled));
        H.Execute("press special");
        H.Wait(2);
        Assert.False(Alive(Frank + "painaura_aura") || Alive(Frank + "painaura_aura_debuff"));
        Assert.Equal(0, Draws("Quarezo faint body mist"));
        Assert.DoesNotContain(arcs, a => a.enabled);

        // An enemy is placed near the caster before the lethal hit.
        World.Enemy(3, 3);
        Renderer[] model = visual.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("QuarezoPart")).ToArray();
        H.Hurt(1000);
        H.Wait(0.2f);
        // Both model parts are hidden while the floating parts show.
        Assert.True(model.Length == 2 && model.All(r => r.forceRenderingOff), "model hidden behind the floating parts");
        Assert.True(Alive(Frank + "revive_death") && Alive(Frank + "revive_marker") && Alive(Frank + "revive_death_debuff"));
        Assert.True(Find(visual, "Quarezo original floating body parts").gameObject.activeSelf);
        Assert.True(arcs.Count(a => a.enabled) > 2, "revive arcs");
        H.Wait(3);
        Assert.True(Alive(Frank + "revive_explode"));
        // After the revive the floating parts are hidden again and the model renders.
        Assert.False(Find(visual, "Quarezo original floating body parts").gameObject.activeSelf || model.Any(r => r.forceRenderingOff));
        H.Wait(3);
        // Nothing native, no rope player and nothing named as a timer is left over.
        Assert.DoesNotContain(Engine.Live, g => g.GetComponent<QuarezoNativeActor>() || g.GetComponent<NativeRopePlayer>() || g.name.Contains("timer"));
        Assert.DoesNotContain(arcs, a => a.enabled);
        Assert.True(Draws("Original C_OP_RenderSprites") > 0, "ambient coil back after the revive");
        // None of the new log lines mention a Quarezo failure, effect or binding problem.
        Assert.DoesNotContain(Log.Lines.Skip(logged), l => l.Contains("Quarezo") && (l.Contains("failed") || l.Contains("effect") || l.Contains("binding")));
    }

    [Fact]
    public void ActorsEndWhenTheirGraphFinishesOrTwelveSecondsAfterAStop()
    {
        CharacterBody body = World.Fresh();
        CharacterBody monster = World.Enemy(0, 20);
        // Passing an owner makes the actor follow that owner; otherwise it stays on the caster's
        // body at a fixed point.
        QuarezoNativeActor Make(string graph, float seconds = 0, CharacterBody owner = null) =>
            QuarezoNativeActor.Create(owner ?? body, graph, seconds, owner != null, Vector3.zero, Vector3.forward);
        // A one-shot impact, a buff with no end, a buff limited to 1 s, and a buff following the
        // monster.
        QuarezoNativeActor once = Make("frank_shock_projectile_impact"), kept = Make("frank_jumpstart_buff"),
            timed = Make("frank_jumpstart_buff", 1), follower = Make("frank_jumpstart_buff", 0, monster);
        H.Wait(0.5f);
        Assert.True(once && kept && timed && follower);
        Assert.True(DrawsNear(monster.footPosition), "follower at its owner");
        monster.transform.position = new Vector3(10, 0, 20);
        H.Wait(1.2f);
        Assert.True(DrawsNear(monster.footPosition), "follower moved with its owner");
        Object.Destroy(monster.gameObject);
        H.Wait(3);
        // The impact finished, the timed one expired, and the follower ended with its destroyed
        // owner; only the buff with no end remains.
        Assert.Equal((false, true, false, false), ((bool)once, (bool)kept, (bool)timed, (bool)follower));
        kept.Stop();
        H.Wait(2);
        Assert.False(kept);

        // A graph whose particles never die is removed 12 s after its stop.
        Data graphs = QuarezoNativeEffects.graphs;
        try
        {
            // Works on a copy of the graph dictionary so the real graphs come back in finally.
            QuarezoNativeEffects.graphs = new Data(new Dictionary<string, Data>((Dictionary<string, Data>)graphs.Value)
            {
                ["particles/test/linger.vpcf"] = Map("m_Emitters", new object[] { Map("_class", "C_OP_InstantaneousEmitter", "m_nParticlesToEmit", 2) }),
            });
            QuarezoNativeActor linger = Make("particles/test/linger.vpcf");
            H.Wait(2);
            Assert.True(linger);
            linger.Stop();
            // Still alive 11.8 s after the stop, and gone by 12.2 s.
            H.Wait(11.8f);
            Assert.True(linger);
            H.Wait(0.4f);
            Assert.False(linger);
        }
        finally { QuarezoNativeEffects.graphs = graphs; }
    }

    [Fact]
    public void TracerMovesToItsTargetAndSpawnsAnImpactOnlyOnAHit()
    {
        CharacterBody body = World.Fresh();
        H.Wait(0.1f);
        Engine.Created.Clear();
        Vector3 from = body.GetComponent<QuarezoController>().Visual.Muzzle.position;
        // Fired straight up, the shot hits nothing.
        QuarezoNativeGun.Fire(body, new Ray(body.corePosition, Vector3.up));
        H.Wait(0.25f);
        QuarezoNativeActor tracer = Engine.Live.Single(g => g.name.EndsWith("frank_tracer.vpcf")).GetComponent<QuarezoNativeActor>();
        // The private origin field is read by reflection to see where the tracer has moved.
        var origin = (Vector3)typeof(QuarezoNativeActor).GetField("origin", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tracer);
        // After 0.25 s the tracer is 40–60 m above the muzzle, moving along the ray.
        Assert.InRange(origin.y - from.y, 40f, 60f);
        H.Wait(2);
        Assert.False(tracer);
        // A miss spawns no impact.
        Assert.DoesNotContain(Engine.Created, g => g.name.Contains("impact"));
        // Fired down, the shot hits the ground and spawns exactly one impact.
        QuarezoNativeGun.Fire(body, new Ray(body.corePosition, Vector3.down));
        H.Wait(0.1f);
        Assert.Single(Engine.Created, g => g.name.EndsWith("frank_tracer_impact.vpcf"));
        H.Wait(2);
        // Two seconds later no weapon effect is left.
        Assert.DoesNotContain(Engine.Live, g => g.name.Contains("weapon_fx"));
    }

    [Fact]
    public void RenderersOfReplacedLayersAreSimulatedButNeverDrawn()
    {
        World.Fresh();
        foreach (string layer in new[] { "painaura_aura_mist", "painaura_aura_arcs", "revive_death_mist", "revive_death_arcs" })
            Assert.True(NativeEffectLayers.Replaced("particles/abilities/frank/frank_" + layer + ".vpcf"), layer);
        Assert.False(NativeEffectLayers.Replaced("particles/abilities/frank/frank_revive_death.vpcf"));
        Assert.False(NativeEffectLayers.Replaced(null));
        var graph = new NativeGraph(QuarezoNativeEffects.graphs, "particles/abilities/frank/frank_revive_death.vpcf", 7);
        var owner = new GameObject("layer test");
        var renderer = new NativeGraphRenderer(graph, QuarezoNativeEffects.SpritecardShader, QuarezoNativeEffects.Textures, owner.transform, .0254f);
        var at = new V3(200, 0, 40);
        graph.SetControlPoint(0, NativeGraph.Facing(at, new V3(1, 0, 0)));
        // Six steps of 1/120 s with control point 0 at the same place.
        for (int i = 0; i < 6; i++) graph.Step(1 / 120f, at);
        Graphics.Calls.Clear();
        renderer.Draw(Camera.main);
        // Each of the three graphs simulates its three particles.
        Assert.Equal(new[] { 3, 3, 3 }, graph.Descendants().Select(g => g.Simulation.Particles.Count));
        // Only three draws are made, so the replaced layers are simulated but not drawn.
        Assert.Equal(3, Graphics.Calls.Count);
        renderer.Dispose();
        Object.DestroyImmediate(owner);
    }

    [Fact]
    public void ClipSamplingHoldsBothEndsAndInterpolatesBetweenFrames()
    {
        _ = World.Host;
        int bones = QuarezoMotionLibrary.Bones.Length;
        // Filled with 999 so any unwritten slot would show. Each bone has 10 floats per frame:
        // position 3, rotation 4, scale 3.
        var clip = new QuarezoMotionClip { Name = "test", Duration = 1, Frames = 3, Values = Enumerable.Repeat(999f, 3 * bones * 10).ToArray() };
        for (int f = 0; f < 3; f++)
        {
            Quaternion q = Quaternion.Euler(0, f * 45, 0);
            // Bone 1 gets x = 10f and a 45f° turn about Y in frame f, at offset (f × bones + 1) ×
            // 10.
            new[] { f * 10f, 0, 0, q.x, q.y, q.z, q.w, 1, 1, 1 }.CopyTo(clip.Values, (f * bones + 1) * 10);
        }
        MethodInfo read = typeof(QuarezoMotionPlayer).GetMethod("ReadPose", BindingFlags.NonPublic | BindingFlags.Static);
        (float x, float angle) Pose(float t)
        {
            // Arguments are the clip, bone 1, the time and three out values filled by ReadPose.
            var args = new object[] { clip, 1, t, null, null, null };
            read.Invoke(null, args);
            return (((Vector3)args[3]).x, Turn((Quaternion)args[4]));
        }
        Assert.Equal((0f, 0f), Pose(0));
        // Times before the start hold the first frame.
        Assert.Equal((0f, 0f), Pose(-1));
        // At t = 1, the end of a 1 s clip, the last frame gives x 20 and a 90° turn; t = 2 holds
        // it.
        Assert.Equal(20f, Pose(1).x);
        Assert.Equal(90f, Pose(1).angle, 2);
        Assert.Equal(20f, Pose(2).x);
        // At t = 0.25 of three frames the position is 0.5 frames in, so x is halfway from 0 to 10.
        Assert.Equal(5f, Pose(.25f).x, 4);
        // At t = 0.75 the pose is 1.5 frames in, halfway from 45° to 90°.
        Assert.Equal(67.5f, Pose(.75f).angle, 2);
    }

    [Fact]
    public void AttachmentsBlendTheirInfluencesByWeight()
    {
        var root = new GameObject("attachment test");
        Transform a = new GameObject("a").transform, b = new GameObject("b").transform;
        a.SetParent(root.transform, false);
        b.SetParent(root.transform, false);
        b.localPosition = new Vector3(1, 0, 0);
        // b sits 1 m along x and is turned 90° about Y.
        b.localRotation = Quaternion.Euler(0, 90, 0);
        // Builds one socket: each influence carries an offset of `inches` along x, an identity
        // rotation and the given weight.
        Data Socket(object[] names, object[] weights, bool ignore = false, double inches = 0) => Map("m_nInfluences", names.Length, "m_influenceNames", names,
            "m_bInfluenceRootTransform", names.Select(_ => (object)false).ToArray(), "m_vInfluenceOffsets", names.Select(_ => (object)new object[] { inches, 0, 0 }).ToArray(),
            "m_vInfluenceRotations", names.Select(_ => (object)new object[] { 0, 0, 0, 1 }).ToArray(), "m_influenceWeights", weights, "m_bIgnoreRotation", ignore);
        object[] ab = { "a", "b" };
        var points = root.AddComponent<QuarezoNativeAttachments>();
        // "blend" weighs a and b 1:3, "still" does the same but ignores rotation, "none" has zero
        // weights, and "one" uses only a with 10 inches of offset.
        points.Bind(root.transform, Map("blend", Socket(ab, new object[] { 1, 3 }), "still", Socket(ab, new object[] { 1, 3 }, true),
            "none", Socket(ab, new object[] { 0, 0 }), "one", Socket(new object[] { "a" }, new object[] { 1 }, false, 10)));
        points.RefreshPose();
        Transform blend = points.Find("blend");
        // 0.25 × 0 + 0.75 × 1 = 0.75, and the rotation blends to 0.75 × 90° = 67.5°.
        Assert.Equal(.75f, blend.position.x, 4);
        Assert.Equal(67.5f, Turn(blend.rotation), 1);
        Assert.Equal((.75f, 0f), (points.Find("still").position.x, Turn(points.Find("still").rotation)));
        // With all weights zero the socket stays at the origin.
        Assert.Equal(Vector3.zero, points.Find("none").position);
        Assert.Same(a, points.Find("one").parent);
        // The 10 inches become 0.254 m, stored along −x under a.
        Assert.Equal(-.254f, points.Find("one").localPosition.x, 4);
        b.localPosition = new Vector3(2, 0, 0);
        points.RefreshPose();
        // After the refresh, b at 2 gives 0.75 × 2 = 1.5.
        Assert.Equal(1.5f, blend.position.x, 4);
        Object.DestroyImmediate(root);
    }

    [Fact]
    public void BatteryIconRestoresOnlyTheColourItChanged()
    {
        CharacterBody body = World.Fresh();
        var go = new GameObject("icon test");
        SkillIcon icon = go.AddComponent<SkillIcon>();
        icon.iconImage = new GameObject("image", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
        icon.iconImage.transform.SetParent(go.transform, false);
        QuarezoBatteryIcon battery = go.AddComponent<QuarezoBatteryIcon>();
        Color red = new Color(1, 0, 0, .5f);
        icon.iconImage.color = red;
        H.Wait(0.05f);
        // With no target skill the icon leaves its colour alone.
        Assert.Equal(red, icon.iconImage.color);
        icon.targetSkill = body.skillLocator.secondary;
        H.Wait(0.05f);
        Assert.Equal(Dark, icon.iconImage.color);
        icon.targetSkill = null;
        H.Wait(1 / 60f);
        // Once the target is cleared, the darkened colour is reset to white.
        Assert.Equal(Color.white, icon.iconImage.color);
        icon.iconImage.color = red;
        H.Wait(0.05f);
        // After that reset, a colour set by others is left alone again.
        Assert.Equal(red, icon.iconImage.color);
        icon.targetSkill = body.skillLocator.secondary;
        H.Hurt(30);
        H.Wait(0.3f);
        Image fill = Find(go.transform, "QuarezoBatteryIconFill").GetComponent<Image>();
        Assert.True(fill.enabled);
        battery.enabled = false;
        // Disabling the component at once resets the colour to white and hides the fill.
        Assert.Equal((Color.white, false), (icon.iconImage.color, fill.enabled));
        Object.DestroyImmediate(go);
    }
}
