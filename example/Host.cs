// The host's part, played here because Risk of Rain 2 and BepInEx are not available: BepInEx
// loading the plugin, the game's content loading, the lobby, a run, a player's keys and monsters'
// hits. The tests reuse this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using Wish.Quarezo;

public sealed class Host
{
    static readonly string[] SkillNames = { "primary", "secondary", "utility", "special" };
    public static Host Instance { get; private set; }
    public readonly TextWriter Out;
    public QuarezoPlugin Plugin;
    public SurvivorDef Survivor;
    public GameObject Display;
    public CharacterMaster Master;
    public readonly List<CharacterBody> Monsters = new List<CharacterBody>();
    /// <summary>
    /// True as soon as any logged line contains that text; Program then returns exit code 1.
    /// </summary>
    public bool Failed => Log.Lines.Any(l => l.Contains("INITIALIZATION FAILED"));
    /// <summary>
    /// Frames left to hold each skill button, in SkillNames order; a count above zero makes that
    /// button read as down.
    /// </summary>
    readonly int[] held = new int[4];
    bool sprint;
    /// <summary>
    /// Aim starts facing forward. The move command always leaves move.y at zero.
    /// </summary>
    Vector3 move, aim = Vector3.forward;
    /// <summary>
    /// The run starts as "stage1". The stage command increments before building the name, so the
    /// first change loads "stage2".
    /// </summary>
    int stage = 1;

    public Host(TextWriter output) { Out = output; }

    /// <summary>
    /// Null while there is no master. The master returns its current body, so this can change
    /// between frames.
    /// </summary>
    public CharacterBody Body => Master ? Master.GetBody() : null;

    /// <summary>Starts once per process, as the game does: plugin, content, lobby, run, player.</summary>
    public static Host Start(TextWriter output)
    {
        // A second call returns the first host and ignores its output argument.
        if (Instance != null) return Instance;
        Instance = new Host(output);
        Instance.Boot();
        return Instance;
    }

    void Boot()
    {
        Plugin = Game.LoadPlugin<QuarezoPlugin>(typeof(QuarezoPlugin).Assembly.Location);
        Game.LoadContent();
        Out.WriteLine("content: survivors " + Names(Game.Content.survivorDefs.Select(s => s.name)) + "; bodies " + Names(Game.Content.bodyPrefabs.Select(b => b.name)));
        Out.WriteLine("content: skills " + Names(Game.Content.skillDefs.Select(s => s.skillName)) + "; families " + Names(Game.Content.skillFamilies.Select(f => f.name)));
        Out.WriteLine("content: buffs " + Names(Game.Content.buffDefs.Select(b => b.name + "=" + (int)b.buffIndex)));
        Out.WriteLine("content: states " + Names(Game.Content.entityStateTypes.Select(t => t.Name)));
        Survivor = Game.Content.survivorDefs.FirstOrDefault(s => s.name == "WishQuarezo");
        // Without a survivor named WishQuarezo, boot stops here with no lobby, run or player.
        // Master then stays null, so Body is null and Status prints "no body".
        if (!Survivor) return;
        Display = Game.ShowLobby(Survivor);
        Engine.Run(0.5f);
        Out.WriteLine("lobby: " + Text(Survivor.displayNameToken) + ", " + Text("WISH_QUAREZO_SUBTITLE"));
        Out.WriteLine("lobby: " + Text(Survivor.descriptionToken));
        var locator = Survivor.bodyPrefab.GetComponent<SkillLocator>();
        foreach (GenericSkill skill in new[] { locator.primary, locator.secondary, locator.utility, locator.special })
            Out.WriteLine("lobby: skill " + Text(skill.skillDef.skillNameToken) + ": " + Text(skill.skillDef.skillDescriptionToken));
        Out.WriteLine("lobby: passive " + Text(locator.passiveSkill.skillNameToken) + ": " + Text(locator.passiveSkill.skillDescriptionToken));
        var icon = UnityEngine.Object.FindObjectsOfType<SurvivorIconController>().FirstOrDefault();
        // The portrait reads "not set" when no icon controller exists or its texture is missing.
        Out.WriteLine("lobby: display " + Display.name + " (" + Display.GetComponent<QuarezoVisual>().Status + "), portrait " + (icon && icon.survivorIcon.texture ? "set, " + icon.survivorIcon.texture.width + "x" + icon.survivorIcon.texture.height : "not set"));
        Game.StartRun("stage" + stage);
        Master = Game.SpawnPlayer(Survivor.bodyPrefab, Vector3.zero);
        // Advances one frame after spawning, before any command runs.
        Engine.Frame();
    }

    static string Names(IEnumerable<string> names) => string.Join(", ", names);
    /// <summary>
    /// Falls back to the token itself when the language holds no text for it.
    /// </summary>
    static string Text(string token) => Game.Language.TryGetValue(token ?? "", out string text) ? text : token;
    /// <summary>
    /// Invariant culture makes "0.5" parse and print the same under any system locale. N prints at
    /// most two decimals, so 2.5f gives "2.5" and 3f gives "3".
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    static string V(Vector3 v) => "(" + N(v.x) + ", " + N(v.y) + ", " + N(v.z) + ")";

    /// <summary>Runs one command line; false for an unknown command.</summary>
    public bool Execute(string line)
    {
        // Everything after '#' is dropped. A blank or comment-only line yields no words and still
        // counts as a known command.
        int hash = line.IndexOf('#');
        // A null separator array splits on any whitespace; RemoveEmptyEntries drops the gaps left
        // by repeated spaces.
        string[] a = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        switch (a[0])
        {
            // Arguments are not checked. A missing one throws IndexOutOfRangeException and a
            // non-number throws FormatException, and neither is caught here. Monsters are placed
            // at height 0.
            case "enemy": Monsters.Add(Game.SpawnMonster(new Vector3(F(a[1]), 0f, F(a[2])))); break;
            case "aim": aim = new Vector3(F(a[1]), F(a[2]), F(a[3])); break;
            case "move": move = new Vector3(F(a[1]), 0f, F(a[2])); break;
            // Any word other than "on" turns sprint off.
            case "sprint": sprint = a[1] == "on"; break;
            case "press":
                int slot = Array.IndexOf(SkillNames, a[1]);
                if (slot < 0) return false;
                // With no duration the press lasts one frame. For "press primary 0.5" the button
                // is held for 30 frames, and Wait runs those same 30 frames.
                float seconds = a.Length > 2 ? F(a[2]) : 1f / 60f;
                held[slot] = Math.Max(1, (int)Math.Round(seconds * 60f));
                Wait(seconds);
                break;
            case "wait": Wait(F(a[1])); break;
            case "hurt": Hurt(F(a[1])); break;
            // The list is emptied so that Hurt and Status only consider monsters spawned after the
            // change.
            case "stage": Game.NextStage("stage" + ++stage); Monsters.Clear(); Engine.Frame(); break;
            case "status": Status(); break;
            default: return false;
        }
        return true;
    }

    /// <summary>Runs frames at 60 per second, feeding the player's input bank before each.</summary>
    public void Wait(float seconds)
    {
        // Frames are seconds times 60, rounded, and at least one: 0.25 runs 15 frames, and 0.001
        // still runs 1.
        for (int frames = Math.Max(1, (int)Math.Round(seconds * 60f)); frames > 0; frames--)
        {
            // Re-read every frame because the body can change or disappear while waiting.
            CharacterBody body = Body;
            if (body && body.inputBank)
            {
                InputBankTest input = body.inputBank;
                // An all-zero aim normalizes to zero in Unity rather than to NaN.
                input.aimDirection = aim.normalized;
                input.moveVector = move;
                // Pushing every frame moves the last state into wasDown, so justPressed is true
                // only on the first frame a button is held.
                input.sprint.PushState(sprint);
                input.skill1.PushState(held[0] > 0); input.skill2.PushState(held[1] > 0);
                input.skill3.PushState(held[2] > 0); input.skill4.PushState(held[3] > 0);
            }
            // Counters drop after being pushed, so a count of 1 gives exactly one down frame. They
            // drop even when there is no body, so holds still run out.
            for (int i = 0; i < 4; i++) if (held[i] > 0) held[i]--;
            Engine.Frame();
        }
    }

    /// <summary>The nearest monster hits Quarezo with an ordinary hit.</summary>
    public void Hurt(float amount)
    {
        CharacterBody body = Body;
        if (!body) return;
        // Picks the nearest monster by squared distance between core positions. Destroyed monsters
        // fail Unity's bool test and are skipped; with none left, the attacker is null.
        CharacterBody attacker = Monsters.Where(m => m).OrderBy(m => (m.corePosition - body.corePosition).sqrMagnitude).FirstOrDefault();
        body.healthComponent.TakeDamage(new DamageInfo { damage = amount, attacker = attacker ? attacker.gameObject : null, position = body.corePosition, damageType = DamageType.Generic, procCoefficient = 1f });
    }

    /// <summary>
    /// Lists each buff with a count above zero, in the order of the content's buff list.
    /// </summary>
    string Buffs(CharacterBody body) => Names(Game.Content.buffDefs.Where(b => body.GetBuffCount(b) > 0).Select(b => b.name + " " + body.GetBuffCount(b)));

    public void Status()
    {
        Out.WriteLine("time " + N(Time.time));
        CharacterBody body = Body;
        if (body)
        {
            HealthComponent h = body.healthComponent;
            Out.WriteLine("quarezo: health " + N(h.health) + " shield " + N(h.shield) + " barrier " + N(h.barrier) + " full " + N(h.fullHealth) + " alive " + h.alive + " speed " + N(body.moveSpeed) + " at " + V(body.transform.position));
            var l = body.skillLocator;
            GenericSkill[] skills = { l.primary, l.secondary, l.utility, l.special };
            for (int i = 0; i < 4; i++) Out.WriteLine("skill " + SkillNames[i] + " " + skills[i].stock + "/" + skills[i].maxStock + " stopwatch " + N(skills[i].rechargeStopwatch));
            Out.WriteLine("buffs: " + Buffs(body));
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) Out.WriteLine("state " + machine.customName + ": " + machine.state?.GetType().Name);
        }
        else Out.WriteLine("quarezo: no body");
        // Destroyed monsters stay in the list but are skipped here.
        foreach (CharacterBody monster in Monsters.Where(m => m))
            Out.WriteLine("monster at " + V(monster.transform.position) + ": health " + N(monster.healthComponent.health) + " alive " + monster.healthComponent.alive + " buffs: " + Buffs(monster));
        foreach (string box in GUI.Boxes) Out.WriteLine("hud: " + box.Replace("\n", " / "));
        // Searches every HUD's skill icons, inactive children included, for the first image with
        // this name. The battery line is left out when none is found.
        UnityEngine.UI.Image fill = HUD.readOnlyInstanceList.SelectMany(hud => hud.skillIcons).SelectMany(i => i.GetComponentsInChildren<UnityEngine.UI.Image>(true)).FirstOrDefault(image => image.name == "QuarezoBatteryIconFill");
        if (fill) Out.WriteLine("battery icon: fill " + N(fill.fillAmount) + " shown " + fill.enabled);
        Out.WriteLine("draws: " + Names(Graphics.Calls.GroupBy(c => c.material ? c.material.name : "none").Select(g => g.Key + " x" + g.Count())));
        Out.WriteLine("made: " + Names(Engine.Created.Where(g => g).GroupBy(g => g.name).Select(g => g.Key + " x" + g.Count())));
        // Cleared after each report, so "made" counts only objects created since the previous
        // status, or since start. Graphics.Calls is not cleared here.
        Engine.Created.Clear();
    }
}
