/*
 * Registers a playable survivor by reading config values, loading an asset bundle and several data
 * files from the plugin folder, building buff, skill and body definitions, and hooking stat and
 * damage events. Awake runs these steps in a fixed order because later steps read earlier results.
 * Icons and the portrait must exist before buffs and skills take their sprites, and the config
 * entries must be bound before the passive description text is built. The body is a clone of a
 * stock character whose renderers are replaced by the bundled model, then given its own components
 * and four skills. Damage taken on the server feeds battery charge, and the secondary skill
 * definition waits until that charge reaches 20 buff stacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace Wish.Quarezo
{
    /// <summary>
    /// The compatibility attribute requires every player in a session to run this mod at the same
    /// version.
    /// </summary>
    [BepInPlugin(Guid, "Quarezo", Version)]
    [BepInDependency("com.bepis.r2api"), BepInDependency("com.bepis.r2api.prefab"), BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051")]
    public sealed class QuarezoPlugin : BaseUnityPlugin
    {
        public const string Guid = "wish.deadlock.quarezo", Version = "0.2.10";
        internal static QuarezoPlugin Instance;
        /// <summary>
        /// Set once in Awake. Charge and ReviveCooldown are created stackable, so their stack
        /// counts carry meaning; the other three only mark presence.
        /// </summary>
        internal static BuffDef Charge, Aura, Recovery, Reanimating, ReviveCooldown;
        internal static GameObject BodyPrefab, DisplayPrefab, Tracer, HitEffect;
        /// <summary>
        /// Bound at the start of Awake, before any loading, so the try block and Tokens can read
        /// ReviveSeconds.Value.
        /// </summary>
        internal static ConfigEntry<float> AuraMin, AuraMax, AuraRadius, AuraDrain, BatteryThreshold, BatteryDamage, BatteryConeAngle, ReviveSeconds;
        internal static ConfigEntry<float> AudioVolume, AbilityVoiceVolume, BatteryVisualFanAngle;
        internal static ConfigEntry<bool> DebugHud;
        internal static AssetBundle Bundle;
        internal static SurvivorDef Survivor;
        internal static Sprite Portrait;
        /// <summary>
        /// Filled by LoadAbilityIcons with the five upper-case keys PISTOL, BATTERY, JUMPSTART,
        /// AURA and REANIMATION, which Awake and SetupSkills index directly.
        /// </summary>
        internal static readonly Dictionary<string, Sprite> AbilityIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Uses the run's fixed time while a run exists, and Unity's global fixed time otherwise,
        /// for example in menus.
        /// </summary>
        internal static float Now => Run.instance ? Run.instance.fixedTime : Time.fixedTime;
        /// <summary>
        /// Each AddSkill call appends one definition here and one family to Families, so after
        /// SetupSkills both lists hold four entries in the same slot order.
        /// </summary>
        internal static readonly List<SkillDef> Skills = new List<SkillDef>();
        internal static readonly List<SkillFamily> Families = new List<SkillFamily>();
        private void Awake()
        {
            Instance = this;
            DebugHud = Config.Bind("Display", "ShowDebugHUD", false, "Show the developer status box for troubleshooting.");
            BatteryVisualFanAngle = Config.Bind("Visuals", "BatteryFanHorizontalAngle", 30.0f, "Full horizontal spread of the discharge visuals, in degrees. The damage cone is configured separately.");
            // A saved value approximately equal to 50 is replaced with 30 and written back to the
            // entry; any other stored value is kept as the user set it.
            if (Mathf.Approximately(BatteryVisualFanAngle.Value, 50.0f)) BatteryVisualFanAngle.Value = 30.0f;
            AbilityVoiceVolume = Config.Bind("Audio", "AbilityVoiceVolume", 1.0f, "Spoken ability dialogue multiplier (0 mutes ability lines). Follows original-audio, master and SFX volume.");
            AudioVolume = Config.Bind("Audio", "OriginalSoundVolume", 1.0f, "Original Quarezo audio multiplier (0 to mute, 1 normal). Also follows master/SFX volume.");
            AuraMin = Config.Bind("Balance", "AuraInitialDamageCoefficient", 1.2f, "Damage per second, as a multiple of damage stat.");
            AuraMax = Config.Bind("Balance", "AuraMaximumDamageCoefficient", 5.0f, "Maximum aura damage per second after 8 seconds.");
            AuraRadius = Config.Bind("Balance", "AuraRadius", 8.0f, "Aura radius in metres.");
            AuraDrain = Config.Bind("Balance", "AuraHealthCostPerSecond", 0.015f, "Fraction of maximum health spent each second. Nonlethal.");
            BatteryThreshold = Config.Bind("Balance", "BatteryChargeHealthFraction", 0.25f, "Damage equal to this fraction of max health fully charges the battery.");
            BatteryDamage = Config.Bind("Balance", "BatteryDamageCoefficient", 6.0f, "Damage per enemy hit by Pain Battery.");
            BatteryConeAngle = Config.Bind("Balance", "BatteryConeAngle", 80.0f, "Full angle of the aimed Pain Battery cone, in degrees.");
            ReviveSeconds = Config.Bind("Balance", "ReanimationCooldown", 90.0f, "Seconds between automatic reanimations; retained across stages.");
            // Same rewrite for the revive cooldown: a stored 240 becomes 90, and every other value
            // is left alone.
            if (Mathf.Approximately(ReviveSeconds.Value, 240.0f)) ReviveSeconds.Value = 90.0f;
            // Any exception inside this block stops the remaining steps and is only logged. A
            // failed asset load therefore also leaves the content pack, stat hook and damage hook
            // unregistered.
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Info.Location), "victorassets");
                Bundle = AssetBundle.LoadFromFile(path);
                if (!Bundle) throw new InvalidOperationException("Could not load " + path);
                GameObject model = Bundle.LoadAsset<GameObject>("mdlvictor");
                if (!model) throw new InvalidOperationException("Asset bundle does not contain mdlvictor.");
                QuarezoMotionLibrary.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "quarezo_motion.bin"));
                QuarezoNativeAnimation.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "native-animation.bytes"));
                QuarezoAudio.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "audio"));
                QuarezoVfx.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "fx"));
                QuarezoNativeEffects.Load(Path.GetDirectoryName(Info.Location));
                QuarezoNativeAttachments.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "native-attachments.bytes"));
                QuarezoReanimationData.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "quarezo_reanimation.bin"));
                LoadAbilityIcons();
                Portrait = LoadPortrait();
                gameObject.AddComponent<QuarezoSelectionPortrait>();
                Tokens();
                Charge = Buff("QuarezoPainBattery", new Color(0.25f, 1f, 0.5f), true);
                Aura = Buff("QuarezoAuraOfSuffering", new Color(0.4f, 1f, 0.2f));
                Recovery = Buff("QuarezoJumpstart", new Color(0.2f, 1f, 0.7f));
                Reanimating = Buff("QuarezoReanimating", new Color(0.2f, 0.8f, 1f));
                ReviveCooldown = Buff("QuarezoReanimationCooldown", Color.gray, true);
                // These lookups throw if a key is missing, but LoadAbilityIcons has already thrown
                // for any icon it could not decode, so reaching here means all five exist.
                Charge.iconSprite = AbilityIcons["BATTERY"];
                Aura.iconSprite = AbilityIcons["AURA"];
                Recovery.iconSprite = AbilityIcons["JUMPSTART"];
                Reanimating.iconSprite = ReviveCooldown.iconSprite = AbilityIcons["REANIMATION"];
                // BuildBody runs after Tokens and the buffs because it builds skills that take
                // icons and a passive that uses the REANIMATION sprite.
                BuildBody(model);
                ContentManager.collectContentPackProviders += add => add(new QuarezoContent());
                RecalculateStatsAPI.GetStatCoefficients += Stats;
                GlobalEventManager.onServerDamageDealt += OnDamage;
                Logger.LogInfo("Quarezo 0.1.14 registered: native discharge test, icon charge, original audio and existing animation fixes.");
            }
            catch (Exception exception)
            {
                Logger.LogError("QUAREZO INITIALIZATION FAILED: " + exception);
            }
        }

        /// <summary>
        /// Removing a handler that is not attached is a no-op for C# events, so the removal is
        /// harmless whether or not Shutdown was added to quitting. The direct call then shuts the
        /// audio down when the plugin is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Application.quitting -= QuarezoAudio.Shutdown;
            QuarezoAudio.Shutdown();
        }

        /// <summary>
        /// Returns null when the PNG is absent or cannot be decoded. BuildBody checks for that
        /// before setting the portrait, while Buff and AddSkill store whatever value is present.
        /// </summary>
        private static Sprite LoadPortrait()
        {
            string path = Path.Combine(Path.GetDirectoryName(Instance.Info.Location), "quarezo-select-face.png");
            if (!File.Exists(path)) return null;
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) return null;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// Unlike the portrait, every icon is required. A missing file makes ReadAllBytes throw,
        /// and undecodable data throws InvalidDataException; both end up in Awake's catch.
        /// </summary>
        private static void LoadAbilityIcons()
        {
            foreach (string key in new[] { "PISTOL", "BATTERY", "JUMPSTART", "AURA", "REANIMATION" })
            {
                // Each key maps to a lower-case file in the icons folder, for example BATTERY to
                // icons/battery.png.
                string path = Path.Combine(Path.GetDirectoryName(Instance.Info.Location), "icons", key.ToLowerInvariant() + ".png");
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) throw new InvalidDataException(path);
                texture.wrapMode = TextureWrapMode.Clamp;
                AbilityIcons[key] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            }
        }
        private static BuffDef Buff(string name, Color color, bool stack=false)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            // Every buff starts with the portrait as its icon; Awake then overwrites each one with
            // its ability icon.
            buff.name = name; buff.buffColor = color; buff.canStack = stack; buff.isDebuff = false; buff.iconSprite = Portrait;
            return buff;
        }

        /// <summary>
        /// Builds the body from a clone of the stock Commando prefab. It keeps that prefab's
        /// movement, state machines and model root, and removes its skins, renderers and skills.
        /// </summary>
        private static void BuildBody(GameObject model)
        {
            GameObject template = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if (!template) throw new InvalidOperationException("CommandoBody was not available.");
            BodyPrefab = R2API.PrefabAPI.InstantiateClone(template, "WishQuarezoBody");
            CharacterBody c = BodyPrefab.GetComponent<CharacterBody>();
            c.baseNameToken = "WISH_QUAREZO_NAME"; c.subtitleNameToken = "WISH_QUAREZO_SUBTITLE";
            if (Portrait) c.portraitIcon = Portrait.texture;
            // At level n, maximum health is 200 + 60 × (n − 1); level 3 gives 320. Armor stays at
            // 20 at every level.
            c.bodyColor = new Color(.25f, .85f, .45f); c.baseMaxHealth = 200; c.levelMaxHealth = 60; c.baseRegen = 1.5f; c.levelRegen = .3f;
            c.baseArmor = 20; c.levelArmor = 0; c.baseDamage = 12; c.levelDamage = 2.4f; c.baseMoveSpeed = 7; c.baseAttackSpeed = 1; c.baseJumpCount = 1;
            ModelLocator loc = BodyPrefab.GetComponent<ModelLocator>(); GameObject rig = loc.modelTransform.gameObject;
            CharacterModel original = rig.GetComponent<CharacterModel>();
            // An empty rule set with runtime values generated means no items are ever drawn on the
            // model.
            ItemDisplayRuleSet emptyDisplays = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            emptyDisplays.name = "QuarezoInvisibleItemDisplays";
            emptyDisplays.keyAssetRuleGroups = new ItemDisplayRuleSet.KeyAssetRuleGroup[0];
            emptyDisplays.GenerateRuntimeValues();
            original.itemDisplayRuleSet = emptyDisplays;
            // The first renderer slot with a default material becomes the template for every new
            // material. First throws if no slot has one.
            Material originalMaterial = original.baseRendererInfos.First(i => i.defaultMaterial).defaultMaterial;
            // Skin controllers go first so none can reapply the old materials or renderers after
            // they are removed.
            foreach (ModelSkinController controller in rig.GetComponents<ModelSkinController>()) UnityEngine.Object.DestroyImmediate(controller);
            foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            // The bundled model is parented under the kept rig at 0.72 scale, so it follows the
            // rig's transform.
            GameObject visual = UnityEngine.Object.Instantiate(model, rig.transform); visual.name = "QuarezoVisual";
            visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity; visual.transform.localScale = Vector3.one * .72f;
            Dictionary<Material, Material> materialMap = new Dictionary<Material, Material>();
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Each distinct source material is converted once and cached in materialMap.
                // Renderers that share a source material therefore also share the converted one,
                // and null slots fall back to the template itself.
                r.sharedMaterials = r.sharedMaterials.Select(source =>
                {
                    if (!source) return originalMaterial;
                    if (materialMap.TryGetValue(source, out Material existing)) return existing;
                    Material material = new Material(originalMaterial);
                    material.name = "Quarezo_" + source.name;
                    // The colour texture comes from a baseColorTexture property when the source
                    // has one, otherwise from its main texture.
                    Texture externalColour = source.HasProperty("baseColorTexture") ? source.GetTexture("baseColorTexture") : source.mainTexture;
                    material.SetTexture("_MainTex", externalColour);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                    if (material.HasProperty("_NormalTex") && source.HasProperty("normalTexture"))
                        material.SetTexture("_NormalTex", source.GetTexture("normalTexture"));
                    // Emission colour and power are zeroed so that no glow carried over from the
                    // template shows on the new textures.
                    if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.black);
                    if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0);
                    materialMap[source] = material;
                    return material;
                }).ToArray();
                r.gameObject.layer = LayerIndex.defaultLayer.intVal;
            }
            // A skinned mesh has one SkinnedMeshRenderer. Creating another SMR that
            // points at a different submesh therefore deforms the same triangle range
            // twice, causing the normal and second mesh component to overlap.
            foreach (SkinnedMeshRenderer skinned in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh source = skinned.sharedMesh;
                // Meshes with a single submesh are left alone. The split below needs readable
                // vertex data, so a mesh that is not readable aborts initialization.
                if (!source || source.subMeshCount <= 1) continue;
                if (!source.isReadable) throw new InvalidOperationException("Quarezo's mesh is not readable; enable Read/Write on frank.gltf and rebuild the bundle.");
                Material[] materials = skinned.sharedMaterials;
                for (int i = 0; i < source.subMeshCount; i++)
                {
                    GameObject child = new GameObject("QuarezoPart" + i);
                    child.transform.SetParent(skinned.transform, false);
                    SkinnedMeshRenderer part = child.AddComponent<SkinnedMeshRenderer>();
                    // Each part gets a full copy of the mesh, but its only submesh is reduced to
                    // the triangles of submesh i. A three-submesh mesh thus yields three parts,
                    // each drawing one range, all bound to the same bones.
                    Mesh mesh = UnityEngine.Object.Instantiate(source);
                    int[] triangles = source.GetTriangles(i);
                    mesh.subMeshCount = 1; mesh.SetTriangles(triangles, 0);
                    part.sharedMesh = mesh; part.bones = skinned.bones; part.rootBone = skinned.rootBone;
                    // Bounds and quality are copied from the original, and updateWhenOffscreen
                    // keeps the parts skinning even when their bounds leave the view.
                    part.localBounds = skinned.localBounds; part.quality = skinned.quality; part.updateWhenOffscreen = true;
                    // Materials are clamped by index. With three submeshes and two materials, part
                    // 2 reuses materials[1].
                    part.sharedMaterial = materials[Mathf.Min(i, materials.Length - 1)];
                }
                // DestroyImmediate removes the original renderer at once, so the collection below
                // sees only the new parts and renderers without submeshes.
                UnityEngine.Object.DestroyImmediate(skinned);
            }
            // The renderer list is rebuilt from what now remains under the visual, with shadows on
            // and overlays allowed, replacing the Commando entries destroyed above.
            original.baseRendererInfos = visual.GetComponentsInChildren<Renderer>(true).Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays=false }).ToArray();
            visual.AddComponent<QuarezoVisual>().Bind(c);
            Transform muzzle = visual.GetComponent<QuarezoVisual>().Muzzle;
            ChildLocator locator = rig.GetComponent<ChildLocator>();
            // The muzzle is added under the name "QuarezoMuzzle" by appending to the locator's pair
            // array through reflection; the existing entries keep their order.
            if (locator && muzzle)
            {
                // The pair array field is read and written through reflection so the existing
                // array can be replaced with a longer copy.
                FieldInfo pairs = typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ChildLocator.NameTransformPair[] existing = (ChildLocator.NameTransformPair[])pairs.GetValue(locator);
                pairs.SetValue(locator, existing.Concat(new[] { new ChildLocator.NameTransformPair { name = "QuarezoMuzzle", transform = muzzle } }).ToArray());
            }
            BodyPrefab.AddComponent<QuarezoController>();
            BodyPrefab.AddComponent<QuarezoAudioDriver>();
            BodyPrefab.AddComponent<QuarezoReanimationDriver>();
            BodyPrefab.AddComponent<QuarezoNativeBuffEffects>();
            BodyPrefab.AddComponent<QuarezoHybridEffects>();
            // SetupSkills needs BodyPrefab to be assigned and the icons to be loaded, both of
            // which are true by this point.
            SetupSkills();
            Tracer = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerCommandoDefault");
            HitEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/HitsparkCommando");
            // The menu display is a clone of the finished visual with the split parts and remapped
            // materials. Bind receives null here because the display has no character body.
            DisplayPrefab = R2API.PrefabAPI.InstantiateClone(visual, "WishQuarezoDisplay", false);
            DisplayPrefab.GetComponent<QuarezoVisual>().Bind(null);
            DisplayPrefab.AddComponent<QuarezoMenuVoice>();
            DisplayPrefab.transform.localPosition = Vector3.zero;
            DisplayPrefab.transform.localScale = Vector3.one * .72f;
            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "WishQuarezo"; Survivor.bodyPrefab = BodyPrefab; Survivor.displayPrefab = DisplayPrefab;
            Survivor.displayNameToken = "WISH_QUAREZO_NAME"; Survivor.descriptionToken = "WISH_QUAREZO_DESCRIPTION"; Survivor.outroFlavorToken = "WISH_QUAREZO_OUTRO";
            // The survivor's primary colour is the body colour set above.
            Survivor.mainEndingEscapeFailureFlavorToken = "WISH_QUAREZO_FAILURE"; Survivor.primaryColor = c.bodyColor; Survivor.desiredSortPosition = 110;
        }

        private static void SetupSkills()
        {
            SkillLocator l = BodyPrefab.GetComponent<SkillLocator>();
            // Destroyed immediately so the old Commando skill components are gone before the four
            // new ones are added.
            foreach (GenericSkill skill in BodyPrefab.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            var machines = BodyPrefab.GetComponents<EntityStateMachine>();
            // Only the machine named Body gets its main state changed; the Weapon machine keeps
            // whatever main state it had.
            foreach (EntityStateMachine machine in machines) if (machine.customName == "Body") machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            // The pistol holds 24 stocks, fires while held because no key press is needed, and
            // restores all 24 at once when its 2.4 second interval completes.
            l.primary = AddSkill<QuarezoPistolSkillDef>("PISTOL", typeof(PistolState), "Weapon", 2.4f, 24, false, 24);
            l.secondary = AddSkill<PainBatterySkillDef>("BATTERY", typeof(PainBatteryState), "Body", 2f);
            l.utility = AddSkill<QuarezoSkillDef>("JUMPSTART", typeof(JumpstartState), "Body", 22);
            // The special's 0.4 second cooldown only spaces out toggle presses; the aura's actual
            // cost is charged in health.
            l.special = AddSkill<QuarezoSkillDef>("AURA", typeof(AuraToggleState), "Body", .4f);
            l.passiveSkill = new SkillLocator.PassiveSkill { enabled = true, skillNameToken = "WISH_QUAREZO_PASSIVE_NAME", skillDescriptionToken = "WISH_QUAREZO_PASSIVE_DESC", icon = AbilityIcons["REANIMATION"] };
        }

        /// <summary>
        /// The key sets the names and tokens. For example, BATTERY gives WishQuarezoBATTERY,
        /// WISH_QUAREZO_BATTERY_NAME and WISH_QUAREZO_BATTERY_DESC.
        /// </summary>
        private static GenericSkill AddSkill<T>(string key, Type state, string machine, float cooldown, int stocks=1, bool press=true, int recharge=1) where T : SkillDef
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = "WishQuarezo" + key; def.skillName = def.name; def.skillNameToken = "WISH_QUAREZO_" + key + "_NAME"; def.skillDescriptionToken = "WISH_QUAREZO_" + key + "_DESC";
            def.icon = AbilityIcons.TryGetValue(key, out Sprite icon) ? icon : Portrait;
            def.activationState = new SerializableEntityStateType(state); def.activationStateMachineName = machine; def.interruptPriority = InterruptPriority.Skill;
            def.baseMaxStock=stocks; def.baseRechargeInterval=cooldown; def.rechargeStock=recharge; def.requiredStock=1; def.stockToConsume=1;
            def.fullRestockOnAssign=true; def.dontAllowPastMaxStocks=true; def.mustKeyPress=press;
            // Jumpstart is the only skill not marked as a combat skill, and the pistol is the only
            // one that cancels sprinting. Using any skill restarts its cooldown timer.
            def.isCombatSkill = key != "JUMPSTART"; def.cancelSprintingOnActivation = key == "PISTOL"; def.resetCooldownTimerOnUse = true;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = def.skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false) } };
            GenericSkill skill = BodyPrefab.AddComponent<GenericSkill>(); skill.skillName = key;
            // The one-variant family is written into GenericSkill's private field through
            // reflection, because the component is created in code rather than set up in a prefab.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(skill, family);
            Skills.Add(def); Families.Add(family);
            return skill;
        }
        /// <summary>
        /// Applies only to bodies carrying the mod's controller. Jumpstart's buff adds 0.5 to the
        /// speed multiplier, so with no other bonuses speed becomes 1.5 times.
        /// </summary>
        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body.GetComponent<QuarezoController>()) return;
            if (body.HasBuff(Recovery)) args.moveSpeedMultAdd += .5f;
            // Subtracting 1 cancels the base multiplier of one, so with no other bonuses the body
            // cannot move while reanimating.
            if (body.HasBuff(Reanimating)) args.moveSpeedMultAdd -= 1;
        }
        /// <summary>
        /// Runs on the server for every damage report. Only victims carrying the mod's controller
        /// gain charge, equal to the damage they actually took.
        /// </summary>
        private static void OnDamage(DamageReport report)
        {
            if (!report.victimBody) return;
            QuarezoController c = report.victimBody.GetComponent<QuarezoController>();
            if (c) c.AddCharge(report.damageDealt);
        }

        private static void Tokens()
        {
            LanguageAPI.Add("WISH_QUAREZO_NAME", "Quarezo");
            LanguageAPI.Add("WISH_QUAREZO_SUBTITLE", "The Reanimated");
            LanguageAPI.Add("WISH_QUAREZO_DESCRIPTION", "Quarezo turns pain into power.\n\n<color=#95FF95>Take damage to charge Pain Battery. Spend health to sustain Aura of Suffering, recover with Jumpstart, and cheat death with Shocking Reanimation.</color>\n\nFirst playable test build. Uses Quarezo's exported model, weapon and animations. Balance is adapted for Risk of Rain 2.");
            LanguageAPI.Add("WISH_QUAREZO_OUTRO", "...and so he left, with another life to remember.");
            LanguageAPI.Add("WISH_QUAREZO_FAILURE", "...and so he vanished, waiting for the next spark.");
            LanguageAPI.Add("WISH_QUAREZO_PISTOL_NAME", "Memento Mori");
            LanguageAPI.Add("WISH_QUAREZO_PISTOL_DESC", "Fire for <style=cIsDamage>90% damage</style> at 5 shots per second. Holds <style=cIsUtility>24 rounds</style>; automatically reloads in <style=cIsUtility>2.4 seconds</style> when empty.");
            LanguageAPI.Add("WISH_QUAREZO_BATTERY_NAME", "Pain Battery");
            LanguageAPI.Add("WISH_QUAREZO_BATTERY_DESC", "Taking damage charges the battery. At full charge, discharge into enemies in an aimed <style=cIsUtility>80° cone, up to 28m</style> for <style=cIsDamage>600% damage</style> each. Heal for <style=cIsHealing>15% of missing health</style> per target, up to 3 targets.");
            LanguageAPI.Add("WISH_QUAREZO_JUMPSTART_NAME", "Jumpstart");
            LanguageAPI.Add("WISH_QUAREZO_JUMPSTART_DESC", "Spend <style=cIsHealth>15% of current health</style>. Recover <style=cIsHealing>35% of maximum health</style> over 4.5 seconds and gain <style=cIsUtility>50% movement speed</style>.");
            LanguageAPI.Add("WISH_QUAREZO_AURA_NAME", "Aura of Suffering");
            LanguageAPI.Add("WISH_QUAREZO_AURA_DESC", "<style=cIsUtility>Toggle.</style> Damage enemies within <style=cIsUtility>8m</style> for <style=cIsDamage>120%–500% damage per second</style>, ramping over 8 seconds. Spend <style=cIsHealth>1.5% max health per second</style>, charging Pain Battery. Health cost cannot kill you.");
            LanguageAPI.Add("WISH_QUAREZO_PASSIVE_NAME", "Shocking Reanimation");
            // ReviveSeconds is read once here, so the shown cooldown reflects the config value at
            // startup; for example 90 prints as 90 and 90.5 as 90.5.
            LanguageAPI.Add("WISH_QUAREZO_PASSIVE_DESC", "When an incoming hit would be lethal, reanimate after <style=cIsUtility>3 seconds</style> with <style=cIsHealing>50% health</style>. Shock nearby enemies for <style=cIsDamage>1200% damage</style>. <style=cIsUtility>" + ReviveSeconds.Value.ToString("0.##") + " second cooldown</style>. Does not prevent scripted deaths or void executions.");
        }
    }
    public class QuarezoSkillDef : SkillDef
    {
        /// <summary>
        /// Blocks execution while this slot's own state machine is in PistolState, or while the
        /// body is reanimating. A slot with no body also cannot execute.
        /// </summary>
        public override bool CanExecute(GenericSkill slot)
        {
            if (slot.stateMachine && slot.stateMachine.state is PistolState) return false;
            return base.CanExecute(slot)&&slot.characterBody&&!slot.characterBody.HasBuff(QuarezoPlugin.Reanimating);
        }
    }
    public sealed class QuarezoPistolSkillDef : QuarezoSkillDef
    {
        // RoR2 otherwise keeps timed recharge running while stock is full and immediately
        // restocks as soon as a shot is spent. The pistol recharges only after the empty
        // magazine is reached, which starts the normal 2.4 second reload.
        public override float GetRechargeRate(GenericSkill slot)
        {
            // While any round remains, the recharge rate is zero. At zero stock the normal rate
            // applies, and rechargeStock of 24 refills the whole magazine in one step.
            return slot.stock > 0 ? 0f : base.GetRechargeRate(slot);
        }
    }

    public sealed class PainBatterySkillDef : QuarezoSkillDef
    {
        public override bool IsReady(GenericSkill slot)
        {
            // The battery is ready only when its normal cooldown allows it and the body holds at
            // least 20 Charge stacks; 19 stacks keep it unavailable.
            return base.IsReady(slot) && slot.characterBody && slot.characterBody.GetBuffCount(QuarezoPlugin.Charge) >= 20;
        }

        public override bool CanExecute(GenericSkill slot)
        {
            // Combines the stack requirement with the base checks for pistol state and
            // reanimation.
            return IsReady(slot) && base.CanExecute(slot);
        }
    }
}
