// Stand-in for Risk of Rain 2's content (not the game's code): buff and survivor definitions, the game's own
// buffs, content packs and providers, and the game's template prefabs loaded by path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack, isDebuff;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            static int count;
            public static readonly BuffDef Slow50 = Make("Slow50", true), Slow80 = Make("Slow80", true), HiddenInvincibility = Make("HiddenInvincibility", false), Immune = Make("Immune", false);

            static BuffDef Make(string name, bool debuff)
            {
                var buff = ScriptableObject.CreateInstance<BuffDef>();
                buff.name = name;
                buff.isDebuff = debuff;
                buff.buffIndex = (BuffIndex)count++;
                return buff;
            }
        }
    }

    // The game's template prefabs by resource path, built once as prefab assets.
    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            // Only these three paths are known; any other path gives null and is not cached,
            // whereas the game loads any of its resources by path.
            if (!loaded.TryGetValue(path, out GameObject prefab))
            {
                prefab = path switch
                {
                    "Prefabs/CharacterBodies/CommandoBody" => Commando(),
                    "Prefabs/Effects/Tracers/TracerCommandoDefault" => StandIn.Engine.NewAsset("TracerCommandoDefault"),
                    "Prefabs/Effects/ImpactEffects/HitsparkCommando" => StandIn.Engine.NewAsset("HitsparkCommando"),
                    _ => null
                };
                if (prefab) loaded[path] = prefab;
            }
            return prefab as T;
        }

        static GameObject Child(GameObject parent, string name)
        {
            GameObject child = StandIn.Engine.NewAsset(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>
        /// Builds a bare template body with one capsule hurtbox, one bone, one material,
        /// placeholder name tokens and skill slots with no family, not the game's Commando model,
        /// skills and values.
        /// </summary>
        static GameObject Commando()
        {
            GameObject root = StandIn.Engine.NewAsset("CommandoBody");
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = "TEMPLATE_BODY_NAME"; body.subtitleNameToken = "TEMPLATE_BODY_SUBTITLE";
            body.baseMaxHealth = 100; body.levelMaxHealth = 30; body.baseRegen = 1; body.levelRegen = .2f;
            body.baseDamage = 12; body.levelDamage = 2f; body.baseMoveSpeed = 7; body.baseAttackSpeed = 1;
            var health = root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<CharacterMotor>();
            var skills = root.AddComponent<SkillLocator>();
            skills.primary = root.AddComponent<GenericSkill>(); skills.primary.skillName = "Primary";
            skills.secondary = root.AddComponent<GenericSkill>(); skills.secondary.skillName = "Secondary";
            skills.utility = root.AddComponent<GenericSkill>(); skills.utility.skillName = "Utility";
            skills.special = root.AddComponent<GenericSkill>(); skills.special.skillName = "Special";
            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body"; bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon"; weaponMachine.mainStateType = new SerializableEntityStateType(typeof(EntityState));

            GameObject model = Child(root, "mdlTemplateBody");
            root.AddComponent<ModelLocator>().modelTransform = model.transform;
            var group = model.AddComponent<HurtBoxGroup>();
            GameObject hurtObject = Child(model, "HurtBox");
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtObject.AddComponent<CapsuleCollider>();
            capsule.center = Vector3.up; capsule.radius = .5f; capsule.height = 2f; capsule.isTrigger = true;
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health; hurtBox.hurtBoxGroup = group;
            group.hurtBoxes = new[] { hurtBox }; group.mainHurtBox = body.mainHurtBox = hurtBox;

            Shader shader = Shader.Create("Game/Standard", new Dictionary<string, float> { ["_EmPower"] = 1f }, "_MainTex", "_Color", "_NormalTex", "_EmColor");
            var material = new Material(shader) { name = "matTemplateBody" };
            GameObject mesh = Child(model, "TemplateBodyMesh");
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterials = new[] { material };
            renderer.rootBone = model.transform; renderer.bones = new[] { model.transform };
            model.AddComponent<CharacterModel>().baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
            model.AddComponent<ChildLocator>();
            model.AddComponent<ModelSkinController>();
            return root;
        }
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        readonly List<TAsset> assets = new List<TAsset>();
        internal NamedAssetCollection() { }
        internal TAsset this[int index] => index >= 0 && index < assets.Count ? assets[index] : default;
        public void Add(TAsset[] newAssets) { foreach (TAsset asset in newAssets) if (!assets.Contains(asset)) assets.Add(asset); }
        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<Skills.SkillDef> skillDefs = new NamedAssetCollection<Skills.SkillDef>();
        public readonly NamedAssetCollection<Skills.SkillFamily> skillFamilies = new NamedAssetCollection<Skills.SkillFamily>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            AddAll(src, dest);
        }

        internal static void AddAll(ContentPack src, ContentPack dest)
        {
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        public void ReportProgress(float progress) { }
    }

    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new ContentPack();
        public void ReportProgress(float progress) { }
    }

    public class FinalizeAsyncArgs
    {
        public void ReportProgress(float progress) { }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        internal static void Collect(AddContentPackProviderDelegate add) => collectContentPackProviders?.Invoke(add);
    }
}
