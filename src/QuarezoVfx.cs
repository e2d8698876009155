/*
 * Builds and animates the character's procedural visual effects from PNG textures that sit in a
 * folder beside the mod. Load reads the textures once into a cache keyed by name. Mat then clones
 * the game's soft-glow particle material for each texture and blend mode pair and caches each
 * clone. The effect entry points either hand off to QuarezoNativeEffects and QuarezoNativeActor,
 * or build a root object with Root and attach mesh children with Surface. QuarezoEffectLife on
 * that root handles lifetime, following, fading and mesh cleanup, while the other MonoBehaviours
 * animate single children each frame. Load must run before any Mat call, because Mat indexes the
 * texture cache directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace Wish.Quarezo
{
    internal static class QuarezoVfx
    {
        /// <summary>
        /// Human-readable progress or error text. Load, Mat and Safely each overwrite it, so it
        /// only ever holds the latest event.
        /// </summary>
        internal static string ShaderStatus = "waiting";
        internal static readonly Color Mint = new Color32(128, 250, 195, 255), Olive = new Color32(55, 69, 52, 255), Amber = new Color32(220, 202, 141, 255), Electric = new Color32(157, 221, 121, 255);
        /// <summary>
        /// Source textures keyed by file name without extension, for example "bolt" for bolt.png.
        /// Only Load fills it.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Material clones keyed by texture name plus "+" for additive or "a" for alpha-blended, so
        /// each pair is built only once.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// The game material that every clone copies. Mat loads it lazily on its first call.
        /// </summary>
        private static Material template;
        /// <summary>
        /// Runs an effect builder and swallows any exception. The message is stored in ShaderStatus
        /// and a warning is logged, so a broken effect cannot interrupt the caller.
        /// </summary>
        internal static void Safely(Action effect)
        { try { effect(); } catch (Exception ex) { ShaderStatus = "FX error: " + ex.Message; UnityEngine.Debug.LogWarning("Quarezo visual effect: " + ex); } }
        /// <summary>
        /// Loads every PNG in the folder, then checks that all eleven required names are present.
        /// Because it uses Dictionary.Add, a second call would throw on the keys already stored, so
        /// it expects to run only once.
        /// </summary>
        internal static void Load(string directory)
        {
            if (!Directory.Exists(directory)) throw new FileNotFoundException("Quarezo fx folder missing; install the complete ZIP.");
            foreach (string path in Directory.GetFiles(directory, "*.png"))
            {
                // The 2x2 size is only a placeholder. LoadImage resizes the texture to the decoded
                // image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(File.ReadAllBytes(path))) throw new InvalidDataException(path);
                // Repeat wrapping is needed so that Band's UVs, which run from 0 to 4 around the
                // ring, and the scrolling offset in QuarezoEffectLife both tile the texture.
                texture.name = "Quarezo source " + Path.GetFileNameWithoutExtension(path); texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Bilinear;
                textures.Add(Path.GetFileNameWithoutExtension(path), texture);
            }
            // The check runs after all files are loaded, so a missing required texture fails at
            // load time and not later inside Mat.
            foreach (string name in new[] { "aura_inner", "aura_outer", "aura_cloud", "aura_shell", "ground", "bolt", "arc0", "arc1", "arc2", "glow", "revive" })
                if (!textures.ContainsKey(name)) throw new InvalidDataException("Missing Quarezo effect texture: " + name);
            ShaderStatus = textures.Count + " source textures";
        }
        /// <summary>
        /// Returns a cached or new material for a texture. The texture must already be loaded, or
        /// the textures lookup throws KeyNotFoundException.
        /// </summary>
        internal static Material Mat(string texture, bool additive = true)
        {
            string key = texture + (additive ? "+" : "a");
            Material material;
            if (materials.TryGetValue(key, out material)) return material;
            // The template is fetched synchronously and kept. If its shader is missing or
            // unsupported, Mat throws before any material is created.
            if (!template) { template = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGlow1Soft.mat").WaitForCompletion(); if (!template || !template.shader || !template.shader.isSupported) throw new InvalidOperationException("RoR2's particle material was unavailable."); }
            // Render queue 3000 is Unity's Transparent queue, so these effects draw after opaque
            // geometry.
            material = new Material(template); material.name = "Quarezo " + key; material.renderQueue = 3000;
            material.EnableKeyword("DISABLEREMAP"); material.EnableKeyword("VERTEXCOLOR"); material.EnableKeyword("VERTEXALPHA");
            // Turns off optional shader features that the template may have enabled, so only the
            // texture, vertex color and vertex alpha shape the result.
            foreach (string clean in new[] { "USE_CLOUDS", "USE_UV1", "FADECLOSE", "SOFTPARTICLES_ON", "FRESNEL", "DITHER" }) material.DisableKeyword(clean);
            Set(material, "_DisableRemapOn", 1f); Set(material, "_CloudsOn", 0f); Set(material, "_VertexColorOn", 1f); Set(material, "_VertexAlphaOn", 1f);
            // Unity blend values: the source factor 5 is SrcAlpha, and the destination factor is 1
            // (One) for additive or 10 (OneMinusSrcAlpha) for normal alpha blending. Turning off
            // ZWrite and culling lets both sides of a band render without hiding each other.
            Set(material, "_SrcBlend", 5f); Set(material, "_DstBlend", additive ? 1f : 10f); Set(material, "_ZWrite", 0f); Set(material, "_Cull", 0f); Set(material, "_Boost", 1f); Set(material, "_AlphaBoost", 1f); Set(material, "_AlphaBias", 0f); Set(material, "_InvFade", 2f);
            // A white tint leaves the color entirely to the texture and the vertex colors that
            // QuarezoMeshTint writes.
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            material.SetTexture("_MainTex", textures[texture]); material.SetTextureScale("_MainTex", Vector2.one); material.SetTextureOffset("_MainTex", Vector2.zero);
            materials.Add(key, material); ShaderStatus = "source textures / " + material.shader.name; return material;
        }
        /// <summary>
        /// Sets only the properties the template shader actually has, so a shader with fewer
        /// properties does not raise errors.
        /// </summary>
        private static void Set(Material m, string name, float value) { if (m.HasProperty(name)) m.SetFloat(name, value); }
        /// <summary>
        /// Creates an empty effect root at the body's core. Its QuarezoEffectLife holds the body
        /// and duration, where a duration of 0 means it never times out.
        /// </summary>
        internal static GameObject Root(CharacterBody body, string name, float duration)
        {
            GameObject root = new GameObject("Quarezo " + name); root.transform.position = body.corePosition; var life = root.AddComponent<QuarezoEffectLife>(); life.Body = body; life.Duration = duration; return root;
        }
        /// <summary>
        /// The parent must carry a QuarezoEffectLife, as roots from Root do, or GetComponent
        /// returns null and the Meshes registration throws. The mesh is registered there so it is
        /// destroyed together with the root.
        /// </summary>
        internal static MeshRenderer Surface(GameObject parent, string name, Mesh mesh, string texture, Color color, bool additive)
        {
            GameObject child = new GameObject(name); child.transform.SetParent(parent.transform, false); child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = child.AddComponent<MeshRenderer>(); r.sharedMaterial = Mat(texture, additive); r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            // QuarezoMeshTint is added before any caller-added component, so later components such
            // as QuarezoElectricSprite find it in Awake.
            child.AddComponent<QuarezoMeshTint>().Initialize(mesh, color); parent.GetComponent<QuarezoEffectLife>().Meshes.Add(mesh); return r;
        }
        /// <summary>
        /// Builds an open cylinder wall around the local origin, starting at the given floor
        /// height. With 3 rings and 80 segments it has 4 × 81 = 324 vertices and 3 × 80 × 2 = 480
        /// triangles.
        /// </summary>
        internal static Mesh Band(float radius, float height, float floor)
        {
            // The extra column where segment equals segments duplicates the seam at angle 2π, so
            // the UVs can reach 4 there without wrapping back to 0.
            const int rings = 3, segments = 80; Vector3[] vertices = new Vector3[(rings + 1) * (segments + 1)]; Vector2[] uvs = new Vector2[vertices.Length]; Color[] colors = new Color[vertices.Length]; List<int> triangles = new List<int>();
            // The bottom and top rows get alpha 0 and the middle rows alpha 1, so the band fades
            // out softly at both edges. The U coordinate runs along the height and V goes 0 to 4
            // around the ring, tiling the texture four times.
            for (int ring = 0; ring <= rings; ring++) for (int segment = 0; segment <= segments; segment++)
            { float v = ring / (float)rings, angle = segment / (float)segments * Mathf.PI * 2f; int index = ring * (segments + 1) + segment; vertices[index] = new Vector3(Mathf.Cos(angle) * radius, floor + v * height, Mathf.Sin(angle) * radius); uvs[index] = new Vector2(v, segment / (float)segments * 4f); colors[index] = new Color(1, 1, 1, ring == 0 || ring == rings ? 0f : 1f); if (ring < rings && segment < segments) { int ward = index + segments + 1; triangles.AddRange(new[] { index, ward, index + 1, index + 1, ward, ward + 1 }); } }
            Mesh mesh = new Mesh(); mesh.name = "Quarezo textured field"; mesh.vertices = vertices; mesh.uv = uvs; mesh.colors = colors; mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Builds a square of the given side length centered on the origin. It lies flat on the XZ
        /// plane when ground is true, and otherwise stands upright on XY for billboarding.
        /// </summary>
        internal static Mesh Quad(float size, bool ground)
        {
            float r = size * .5f; Mesh mesh = new Mesh(); mesh.name = "Quarezo textured sprite"; mesh.vertices = ground ? new[] { new Vector3(-r, 0, -r), new Vector3(-r, 0, r), new Vector3(r, 0, r), new Vector3(r, 0, -r) } : new[] { new Vector3(-r, -r, 0), new Vector3(-r, r, 0), new Vector3(r, r, 0), new Vector3(r, -r, 0) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) }; mesh.colors = Enumerable.Repeat(Color.white, 4).ToArray(); mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// The public aura path delegates entirely to QuarezoNativeEffects. LegacyAura below builds
        /// the same effect from generated meshes.
        /// </summary>
        internal static GameObject CreateAura(CharacterBody body, float radius) { return QuarezoNativeEffects.Aura(body, radius); }
        private static GameObject LegacyAura(CharacterBody body, float radius)
        {
            GameObject root = Root(body, "Aura of Suffering", 0); QuarezoEffectLife life = root.GetComponent<QuarezoEffectLife>(); life.Aura = true;
            // The floor offset is relative to the root at corePosition, putting the band bottoms
            // 0.12 above the feet.
            float floor = body.footPosition.y - body.corePosition.y + .12f;
            MeshRenderer outer = Surface(root, "Source outer liquid field", Band(radius, .65f, floor), "aura_outer", new Color(Olive.r, Olive.g, Olive.b, .22f), false);
            MeshRenderer inner = Surface(root, "Source inner mint flow", Band(.95f, 1.2f, floor), "aura_inner", new Color(Mint.r, Mint.g, Mint.b, .12f), true);
            // Only these two bands get their texture offset scrolled by QuarezoEffectLife.
            life.Scrollers.Add(outer); life.Scrollers.Add(inner);
            // Eight haze sprites with phases 0, 0.125 and so on up to 0.875 start evenly spaced
            // around the ring. QuarezoAuraHaze then orbits and billboards each one.
            for (int i = 0; i < 8; i++) { MeshRenderer cloud = Surface(root, "Source aura haze", Quad(1.4f, false), "aura_cloud", new Color(Olive.r, Olive.g, Olive.b, .12f), false); QuarezoAuraHaze haze = cloud.gameObject.AddComponent<QuarezoAuraHaze>(); haze.Radius = radius; haze.Floor = floor; haze.Phase = i / 8f; }
            BodyArcs(root, body, 5, .11f); return root;
        }
        private static void BodyArcs(GameObject root, CharacterBody body, int count, float opacity)
        {
            // Arc anchors are looked up by bone name among the model's transforms, including
            // inactive ones. With no visual, the array is empty and every Anchor becomes null.
            QuarezoEffectLife life = root.GetComponent<QuarezoEffectLife>(); QuarezoVisual visual = body.GetComponent<QuarezoController>()?.Visual; Transform[] anchors = visual ? visual.GetComponentsInChildren<Transform>(true) : new Transform[0]; string[] sockets = { "hand_L", "arm_upper_L", "spine_3", "arm_upper_R", "spine_1" };
            // Sockets and arc textures cycle, so with 7 arcs arc 5 uses "hand_L" and arc1. Seeds
            // step by 0.37 to desynchronise flicker and color.
            for (int i = 0; i < count; i++) { MeshRenderer renderer = Surface(root, "Source electrical arc", Quad(.6f, false), "arc" + (i % 3), Color.white, true); var arc = renderer.gameObject.AddComponent<QuarezoElectricSprite>(); arc.Anchor = anchors.FirstOrDefault(t => t.name == sockets[i % sockets.Length]); arc.AnchorName = sockets[i % sockets.Length]; arc.Body = body; arc.Opacity = opacity; arc.Seed = i * .37f; }
            // Arc sprites fade themselves, so the root's own fade is turned off. ReanimateFinish
            // turns it back on afterwards so that its ground wave still fades.
            life.Fade = false;
        }
        /// <summary>
        /// Without the extended native path, it falls back to 4.5 seconds of five body arcs that
        /// follow the character.
        /// </summary>
        internal static void Jumpstart(CharacterBody body) { if (QuarezoNativeEffects.ExtendedReady) QuarezoNativeActor.Create(body, "frank_jumpstart_buff", 4.5f, true); else { if (!body) return; GameObject root = Root(body, "Jumpstart electricity", 4.5f); BodyArcs(root, body, 5, .65f); } }
        internal static void Reanimate(CharacterBody body)
        {
            // The extended path creates a one-shot actor and a 3-second marker, then sets a
            // Configure callback on the marker.
            if (QuarezoNativeEffects.ExtendedReady) { QuarezoNativeActor.Create(body, "frank_revive_death", 0, false); QuarezoNativeActor marker = QuarezoNativeActor.Create(body, "frank_revive_marker", 3, true); marker.Configure = a => a.Vector(1, new Wish.Quarezo.Native.V3(0, 3, 0)); return; }
            if (!body) return; GameObject root = Root(body, "Reanimation charge", 3f); BodyArcs(root, body, 7, .8f);
        }
        internal static void ReanimateFinish(CharacterBody body)
        {
            if (QuarezoNativeEffects.ExtendedReady) { QuarezoNativeActor.Create(body, "frank_revive_explode", 0, false); return; }
            // The wave stays where it started because Follow is off. Its local height puts it 0.15
            // above the feet. QuarezoEffectLife grows its scale from 0.08 to 1 over 0.65 s, so at
            // 0.325 s the scale is 0.54.
            if (!body) return; GameObject root = Root(body, "Reanimation wave", .65f); QuarezoEffectLife life = root.GetComponent<QuarezoEffectLife>(); life.Follow = false; MeshRenderer wave = Surface(root, "Source ground burst", Quad(36f, true), "revive", new Color(Electric.r, Electric.g, Electric.b, .65f), true); wave.transform.localPosition = Vector3.up * (body.footPosition.y - body.corePosition.y + .15f); life.Expand = wave.transform; BodyArcs(root, body, 8, .8f); life.Fade = true;
        }
        internal static void Battery(CharacterBody body)
        {
            // The public battery path delegates entirely to QuarezoNativeEffects. LegacyBattery
            // below draws the volley with line renderers.
            QuarezoNativeEffects.Battery(body);
        }
        private static void LegacyBattery(CharacterBody body)
        {
            if (!body) return; GameObject root = Root(body, "Pain Battery volley", .55f); root.GetComponent<QuarezoEffectLife>().Follow = false;
            // Bolts start at the model's left hand when that bone is found, and otherwise at the
            // body core. They aim along the input bank's aim direction, or the body's forward if
            // there is no input bank.
            Vector3 forward = body.inputBank ? body.inputBank.aimDirection.normalized : body.transform.forward, from = body.corePosition; QuarezoVisual visual = body.GetComponent<QuarezoController>()?.Visual; Transform hand = visual ? visual.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "hand_L") : null; if (hand) from = hand.position;
            // When aiming straight up or down, the cross product with up is near zero. The code
            // then falls back to the body's right vector projected off the aim, and finally to a
            // cross product with world forward.
            Vector3 sideAxis = Vector3.Cross(forward, Vector3.up).normalized; if (sideAxis.sqrMagnitude < .01f) sideAxis = Vector3.ProjectOnPlane(body.transform.right, forward).normalized; if (sideAxis.sqrMagnitude < .01f) sideAxis = Vector3.Cross(forward, Vector3.forward).normalized;
            // The configured fan angle is clamped to between 10 and 100 degrees, then halved.
            // fanAxis is perpendicular to both the aim and the side axis and is used for the small
            // off-plane wobble.
            float half = Mathf.Clamp(QuarezoPlugin.BatteryVisualFanAngle.Value, 10f, 100f) * .5f * Mathf.Deg2Rad; Vector3 fanAxis = Vector3.Cross(sideAxis, forward).normalized; List<Vector3> targets = new List<Vector3>();
            // Sideways jitter is at most 1.5 degrees, and less for narrow fans. With a 60 degree
            // fan, half is 30 degrees and the jitter is min(1.5°, 3°) = 1.5°.
            float tangentialOffset = Mathf.Min(Mathf.Deg2Rad * 1.5f, half * .1f), axisWobbleDegrees = 2.5f, baseSeed = UnityEngine.Random.Range(0f, 100f);
            // Seven directions are spread evenly across the fan. With half at 30 degrees they sit
            // at -30, -20 and so on up to 30 degrees before jitter, and each target lies 28 units
            // out.
            for (int i = 0; i < 7; i++) { float sideAngle = Mathf.Lerp(-half, half, i / 6f); sideAngle = Mathf.Clamp(sideAngle + UnityEngine.Random.Range(-tangentialOffset, tangentialOffset), -half, half); float axisAngle = UnityEngine.Random.Range(-axisWobbleDegrees, axisWobbleDegrees) * Mathf.Deg2Rad; var dir = (forward * Mathf.Cos(sideAngle) + sideAxis * Mathf.Sin(sideAngle)) * Mathf.Cos(axisAngle) + fanAxis * Mathf.Sin(axisAngle); targets.Add(from + dir * 28f); }
            for (int i = 0; i < targets.Count; i++)
            {
                Vector3 to = targets[i], delta = to - from, start = from, direction = delta.normalized;
                float distance = delta.magnitude; RaycastHit hit;
                // A bolt that hits world geometry stops at the hit point instead of passing
                // through walls. Triggers are ignored.
                if (Physics.Raycast(start, direction, out hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) to = hit.point;
                GameObject boltObject = new GameObject("Source shock bolt"); boltObject.transform.SetParent(root.transform, false); var line = boltObject.AddComponent<LineRenderer>();
                // Nine positions match the nine points that QuarezoSourceBolt writes each frame.
                line.sharedMaterial = Mat("bolt"); line.useWorldSpace = true; line.positionCount = 9; line.widthMultiplier = .26f; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
                var bolt = boltObject.AddComponent<QuarezoSourceBolt>(); bolt.From = from; bolt.To = to; bolt.Line = line; bolt.Delay = 0; bolt.Seed = baseSeed + i * .71f; bolt.Side = sideAxis; bolt.Up = fanAxis;
            }
        }
    }
    /// <summary>
    /// Writes tint times the mesh's original vertex colors back into the mesh, with an extra fade
    /// multiplier on alpha. Because of this, per-vertex alpha such as Band's soft edges survives
    /// recoloring.
    /// </summary>
    public sealed class QuarezoMeshTint : MonoBehaviour
    {
        private Mesh mesh; private Color[] baseline, colors; private Color tint; private float fade = 1;
        /// <summary>
        /// Captures the baseline colors once. If the mesh has no vertex colors, the array length
        /// differs from vertexCount and the baseline becomes white. MarkDynamic is used because the
        /// colors are rewritten often.
        /// </summary>
        internal void Initialize(Mesh value, Color color) { mesh = value; baseline = value.colors; if (baseline.Length != value.vertexCount) baseline = Enumerable.Repeat(Color.white, value.vertexCount).ToArray(); colors = new Color[baseline.Length]; mesh.MarkDynamic(); SetTint(color); }
        internal void SetTint(Color color) { tint = color; Apply(); }
        internal void SetFade(float weight) { fade = Mathf.Clamp01(weight); Apply(); }
        /// <summary>
        /// Reuses one color buffer so that no array is allocated per call. A destroyed mesh is
        /// skipped.
        /// </summary>
        private void Apply() { if (!mesh) return; for (int i = 0; i < colors.Length; i++) { colors[i] = baseline[i] * tint; colors[i].a *= fade; } mesh.colors = colors; }
    }
    /// <summary>
    /// Orbits a haze sprite around the body at Radius and bobs it vertically. At 0.008 turns per
    /// second, one lap takes 125 seconds.
    /// </summary>
    public sealed class QuarezoAuraHaze : MonoBehaviour
    {
        internal float Radius, Floor, Phase;
        private void LateUpdate()
        {
            // Height bobs 0.15 either way around Floor + 0.35, and Phase × 9 offsets each sprite's
            // bob.
            float angle = (Phase + Time.time * .008f) * Mathf.PI * 2f; transform.localPosition = new Vector3(Mathf.Cos(angle) * Radius, Floor + .35f + Mathf.Sin(Time.time + Phase * 9) * .15f, Mathf.Sin(angle) * Radius);
            // Copying the main camera's rotation keeps the upright quad facing the viewer.
            Camera camera = Camera.main; if (camera) transform.rotation = camera.transform.rotation;
        }
    }
    /// <summary>
    /// Lifetime controller placed on every effect root.
    /// </summary>
    public sealed class QuarezoEffectLife : MonoBehaviour
    {
        internal CharacterBody Body;
        internal float Duration;
        /// <summary>
        /// Follow keeps the root on the body's core. Fade drives the end-of-life alpha ramp.
        /// </summary>
        internal bool Follow = true, Aura, Fade = true;
        /// <summary>
        /// When set, this child's scale grows with age over Duration. It expects a positive
        /// Duration, because the scale divides by it.
        /// </summary>
        internal Transform Expand;
        /// <summary>
        /// Meshes created for this effect, which are destroyed together with the root.
        /// </summary>
        internal readonly List<Mesh> Meshes = new List<Mesh>();
        internal readonly List<MeshRenderer> Scrollers = new List<MeshRenderer>();
        /// <summary>
        /// A property block overrides the texture offset per renderer without changing the cached
        /// shared material.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private float age;
        private void Update()
        {
            age += Time.deltaTime;
            // The effect is removed as soon as its body is gone or dead, before any other update.
            if (!Body || !Body.healthComponent || !Body.healthComponent.alive) { Destroy(gameObject); return; }
            if (Follow) transform.position = Body.corePosition;
            // A Duration of 0 or less never expires, which auras use.
            if (Duration > 0 && age >= Duration) { Destroy(gameObject); return; }
            if (Expand) Expand.localScale = Vector3.one * Mathf.Lerp(.08f, 1f, Mathf.Clamp01(age / Duration));
            foreach (MeshRenderer renderer in Scrollers)
            {
                if (!renderer) continue;
                // _MainTex_ST packs the texture scale and offset. The V offset decreases by 0.12
                // per second, scrolling the texture around the band.
                renderer.GetPropertyBlock(block); block.SetVector("_MainTex_ST", new Vector4(1, 1, 0, -age * .12f)); renderer.SetPropertyBlock(block);
            }
            if (!Fade || Duration <= 0) return;
            // Alpha ramps down over the last 0.3 seconds, or over the whole duration if it is
            // shorter. With Duration 4.5 and age 4.35 the weight is 0.15 / 0.3 = 0.5.
            float weight = Mathf.Clamp01((Duration - age) / Mathf.Min(Duration, .3f));
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>())
            {
                // Electric sprites are skipped because they set their own alpha each frame, which
                // would overwrite this fade.
                if (renderer.GetComponent<QuarezoElectricSprite>()) continue;
                renderer.GetComponent<QuarezoMeshTint>()?.SetFade(weight);
            }
        }
        private void OnDestroy() { foreach (Mesh mesh in Meshes) if (mesh) Destroy(mesh); }
    }
    /// <summary>
    /// Billboards an arc sprite on a body bone and flickers its color and alpha.
    /// </summary>
    public sealed class QuarezoElectricSprite : MonoBehaviour
    {
        internal Transform Anchor;
        internal string AnchorName;
        internal CharacterBody Body;
        internal float Opacity, Seed;
        private QuarezoMeshTint tint;
        /// <summary>
        /// Depends on QuarezoMeshTint already being on the object. Surface adds it before this
        /// component is added.
        /// </summary>
        private void Awake() { tint = GetComponent<QuarezoMeshTint>(); }
        private void LateUpdate()
        {
            // While the body has the Reanimating buff, an anchor returned by the reanimation
            // driver for the same bone name takes priority.
            if (!Body) return; Transform anchor = Anchor; if (Body.HasBuff(QuarezoPlugin.Reanimating)) { Transform scripted = Body.GetComponent<QuarezoReanimationDriver>()?.EffectAnchor(AnchorName); if (scripted) anchor = scripted; }
            // With no anchor, the sprite sits 0.2 above the body core.
            transform.position = anchor ? anchor.position : Body.corePosition + Vector3.up * .2f;
            // The camera-facing rotation gets an extra roll that jumps by 37 degrees twelve times
            // per second, so the arc shape appears to change.
            Camera camera = Camera.main; if (camera) transform.rotation = camera.transform.rotation * Quaternion.Euler(0, 0, Seed * 180f + Mathf.Floor(Time.time * 12f + Seed) * 37f);
            // The cycle runs 7 times per second. The sprite is visible as a sine pulse during the
            // first 55 percent of each cycle and hidden for the rest.
            float phase = Mathf.Repeat(Time.time * 7f + Seed, 1f);
            // The seed's fractional part picks the hue. Seed 1.11 for arc 3 gives 0.11, which is
            // close to Electric.
            Color color = Color.Lerp(QuarezoVfx.Electric, QuarezoVfx.Amber, Mathf.Repeat(Seed, 1f)); color.a = Opacity * (phase < .55f ? Mathf.Sin(phase / .55f * Mathf.PI) : 0);
            tint.SetTint(color);
        }
    }
    /// <summary>
    /// Animates one bolt as a segment that travels from From to To and then fades.
    /// </summary>
    public sealed class QuarezoSourceBolt : MonoBehaviour
    {
        internal Vector3 From, To, Side, Up;
        internal LineRenderer Line;
        internal float Delay, Seed;
        private float age;
        private void Update()
        {
            age += Time.deltaTime; float local = age - Delay;
            if (local < 0) { Line.enabled = false; return; }
            // The tip reaches To at 0.2 seconds. The tail starts 0.075 seconds later and arrives
            // at 0.275 seconds, so a streak briefly travels along the line.
            Line.enabled = true; float tip = Mathf.Clamp01(local / .2f), tail = Mathf.Clamp01((local - .075f) / .2f);
            Vector3 startAnchor = Vector3.Lerp(From, To, tail), endAnchor = Vector3.Lerp(From, To, tip);
            for (int i = 0; i < 9; i++)
            {
                float t = i / 8f; Vector3 point = Vector3.Lerp(startAnchor, endAnchor, t);
                // Both endpoints stay fixed, while the seven interior points jitter sideways and
                // along Up with phases driven by time and seed.
                if (i > 0 && i < 8) point += Side * Mathf.Sin(i * 4 + Seed + local * 45f) * .08f + Up * Mathf.Cos(i * 3 + Seed + local * 32f) * .035f;
                Line.SetPosition(i, point);
            }
            // Alpha stays at 1 until 0.28 seconds and then drops to 0 at 0.4 seconds, after which
            // the line is disabled.
            Color color = QuarezoVfx.Electric; color.a = Mathf.Clamp01((.4f - local) / .12f); Line.startColor = Line.endColor = color;
            if (local > .4f) Line.enabled = false;
        }
    }
}
