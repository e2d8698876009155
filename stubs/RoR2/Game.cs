// Stand-in for the host's side of Risk of Rain 2 and BepInEx (not their code): loading a plugin, the game's
// content loading, the character-select lobby, a run with its stages, and spawning players and monsters.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static class Game
    {
        // The language the game prints from, filled by LanguageAPI.Add.
        public static readonly Dictionary<string, string> Language = new Dictionary<string, string>();
        // The game's catalogs: its own buffs first, then every loaded content pack; a buff's index is its place here.
        public static readonly ContentPack Content = new ContentPack();
        // Objects that outlive a scene: the game's managers, and the run's objects (the run, masters, the HUD).
        static readonly List<GameObject> global = new List<GameObject>(), run = new List<GameObject>();
        static GameObject plugins;

        static Game() => Content.buffDefs.Add(new[] { RoR2Content.Buffs.Slow50, RoR2Content.Buffs.Slow80, RoR2Content.Buffs.HiddenInvincibility, RoR2Content.Buffs.Immune });

        internal static BuffDef Buff(BuffIndex index) => Content.buffDefs[(int)index];

        static GameObject Keep(List<GameObject> list, string name)
        {
            var go = new GameObject(name);
            list.Add(go);
            return go;
        }

        static void Boot()
        {
            if (plugins) return;
            plugins = Keep(global, "BepInEx_Manager");
            Keep(global, "Console").AddComponent<RoR2.Console>();
            Keep(global, "GlobalEventManager").AddComponent<GlobalEventManager>();
        }

        // As BepInEx does: the plugin is added to the manager object, so its Awake runs with Info, Config and Logger ready.
        public static T LoadPlugin<T>(string dllPath) where T : BaseUnityPlugin
        {
            Boot();
            BaseUnityPlugin.nextLocation = dllPath;
            try { return plugins.AddComponent<T>(); }
            finally { BaseUnityPlugin.nextLocation = null; }
        }

        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            ContentManager.Collect(providers.Add);
            foreach (var provider in providers) Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drain(provider.GenerateContentPackAsync(args));
                ContentPack.AddAll(args.output, Content);
            }
            foreach (var provider in providers) Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            int index = 0;
            foreach (BuffDef buff in Content.buffDefs) buff.buffIndex = (BuffIndex)index++;
        }

        static void Drain(IEnumerator steps)
        {
            while (steps.MoveNext()) if (steps.Current is IEnumerator inner) Drain(inner);
        }

        // Loading a scene destroys every live root object that is not kept.
        static void LoadScene(string name)
        {
            foreach (GameObject go in Engine.Live.Where(g => !g.transform.parent && !global.Contains(g) && !run.Contains(g)).ToList())
                if (go) Object.DestroyImmediate(go);
            Engine.SetScene(name);
        }

        public static GameObject ShowLobby(SurvivorDef survivor)
        {
            Boot();
            LoadScene("lobby");
            GameObject display = Object.Instantiate(survivor.displayPrefab);
            var icon = new GameObject("SurvivorIcon", typeof(RectTransform), typeof(RawImage)).AddComponent<SurvivorIconController>();
            icon.survivorDef = survivor;
            icon.survivorIcon = icon.GetComponent<RawImage>();
            return display;
        }

        public static void StartRun(string stage)
        {
            Boot();
            foreach (GameObject go in run) if (go) Object.DestroyImmediate(go);
            run.Clear();
            LoadScene(stage);
            Keep(run, "Run").AddComponent<Run>();
            BuildStage();
        }

        // A stage is a large flat ground on the world layer and a camera.
        static void BuildStage()
        {
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            var box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -.5f, 0f);
            box.size = new Vector3(1000f, 1f, 1000f);
            new GameObject("Main Camera").AddComponent<Camera>();
        }

        static void PlaceCamera(CharacterBody body)
        {
            Camera camera = Camera.main;
            if (!camera) return;
            camera.transform.position = body.corePosition + new Vector3(0f, 2f, -7f);
            camera.transform.rotation = Quaternion.Euler(10f, 0f, 0f);
        }

        // The single player is the server and has authority over its body; a HUD shows its four skills.
        public static CharacterMaster SpawnPlayer(GameObject bodyPrefab, Vector3 position)
        {
            UnityEngine.Networking.NetworkServer.active = true;
            var master = Keep(run, "PlayerMaster").AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            CharacterBody body = master.SpawnBody(position, Quaternion.identity);
            body.hasEffectiveAuthority = true;
            var hud = Keep(run, "HUD").AddComponent<HUD>();
            hud.targetMaster = master;
            hud.skillIcons = new SkillIcon[4];
            for (int i = 0; i < 4; i++)
            {
                var icon = new GameObject("SkillIcon" + i, typeof(RectTransform));
                icon.transform.SetParent(hud.transform, false);
                hud.skillIcons[i] = icon.AddComponent<SkillIcon>();
                var image = new GameObject("IconImage", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                image.transform.SetParent(icon.transform, false);
                hud.skillIcons[i].iconImage = image.GetComponent<Image>();
            }
            hud.Update();
            PlaceCamera(body);
            return master;
        }

        public static CharacterBody SpawnMonster(Vector3 position)
        {
            GameObject go = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"));
            go.transform.position = position;
            var body = go.GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = TeamIndex.Monster;
            return body;
        }

        // The bodies and the rest of the scene go; the run and the masters stay, and each master spawns a new body.
        public static void NextStage(string stage)
        {
            LoadScene(stage);
            BuildStage();
            foreach (GameObject go in run.ToList())
            {
                CharacterMaster master = go ? go.GetComponent<CharacterMaster>() : null;
                if (!master) continue;
                CharacterBody body = master.SpawnBody(master.spawnPosition, Quaternion.identity);
                if (master.teamIndex == TeamIndex.Player) PlaceCamera(body);
            }
        }
    }
}
