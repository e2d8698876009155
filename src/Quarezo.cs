/*
 * Draws a green aura mist and jittered spark arcs on a character's model, and overlays a rising
 * battery fill on one skill icon. QuarezoHybridEffects hooks Camera.onPreCull and works only for
 * the main camera. It fades the mist in while the Aura buff is present without Reanimating, then
 * redraws up to sixteen LineRenderer arcs between named anchors. Its material, mist and arcs are
 * built on the first successful Bind and destroyed in OnDestroy. QuarezoBatteryIcon runs late each
 * frame on a SkillIcon, easing a vertically filled copy of the sprite toward the controller's
 * charge fraction, and it restores the icon when another skill is shown.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
namespace Wish.Quarezo
{
    internal sealed class QuarezoAuraMist : IDisposable
    {
        /// <summary>
        /// Number of quads; each uses four vertices and six indices, so the vertex and color
        /// buffers hold Count * 4 entries and are reused by every Draw.
        /// </summary>
        private const int Count = 24;
        /// <summary>
        /// Quad i uses anchor i % 6, so the 24 quads give four wisps per anchor.
        /// </summary>
        private static readonly string[] Anchors = { "spine_1", "spine_2", "arm_upper_L", "arm_upper_R", "hand_L", "hand_R" };
        private readonly Mesh mesh;
        private readonly Material material;
        private readonly Texture2D texture;
        private readonly Vector3[] vertices = new Vector3[Count * 4];
        private readonly Color[] colors = new Color[Count * 4];
 
        internal QuarezoAuraMist()
        {
            // A 64x64 linear-space texture without mipmaps, holding only alpha over white so the
            // vertex colors decide the tint.
            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false, true)
            {
                name = "Quarezo soft irregular mist",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color[] source = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // u and v run 0..1 and dx and dy run -1..1; radial is 1 at the center and 0 at
                    // the inscribed circle. Cubing it softens the edge: at dx = .5, dy = 0, radial
                    // is .75 and the cube is about .42. Perlin noise then scales alpha between .55
                    // and 1.
                    float u = x / 63f, v = y / 63f;
                    float dx = (u - .5f) * 2f, dy = (v - .5f) * 2f;
                    float radial = Mathf.Clamp01(1f - dx * dx - dy * dy);
                    float noise = .55f + Mathf.PerlinNoise(u * 4.7f + 3.1f, v * 5.3f + 8.2f) * .45f;
                    source[y * 64 + x] = new Color(1f, 1f, 1f, radial * radial * radial * noise);
                }
            }
            texture.SetPixels(source);
            // Uploads without mips and drops the CPU-side copy, so the pixels cannot be read or
            // changed afterwards.
            texture.Apply(false, true);
            material = new Material(Native.NativeAssets.OutputShader)
            {
                name = "Quarezo faint body mist",
                mainTexture = texture,
                renderQueue = 3009
            };
            // One/One is additive blending, so overlapping wisps brighten each other instead of
            // hiding what is behind them.
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            material.SetFloat("_SelfIllum", 1f);
            material.SetFloat("_Overbright", 1f);
            material.SetFloat("_AddSelf", 0f);
            material.SetFloat("_Saturate", 0f);
            material.SetFloat("_RgbAlpha", 0f);
            mesh = new Mesh { name = "Quarezo body mist wisps" };
            // The vertices are rewritten every frame.
            mesh.MarkDynamic();
            Vector2[] uvs = new Vector2[Count * 4];
            int[] triangles = new int[Count * 6];
            // Corners 0..3 are bottom-left, bottom-right, top-left and top-right to match the uvs,
            // and the triangles (0,2,1) and (1,2,3) cover the quad.
            for (int i = 0; i < Count; i++)
            {
            int vertex = i * 4, index = i * 6;
            uvs[vertex] = new Vector2(0f, 0f); uvs[vertex + 1] = new Vector2(1f, 0f);
            uvs[vertex + 2] = new Vector2(0f, 1f); uvs[vertex + 3] = new Vector2(1f, 1f);
            triangles[index] = vertex;
            triangles[index + 1] = vertex + 2;
            triangles[index + 2] = vertex + 1;
            triangles[index + 3] = vertex + 1;
            triangles[index + 4] = vertex + 2;
            triangles[index + 5] = vertex + 3;
            }
            // The zero-filled vertices are set before the triangles because Unity rejects triangle
            // indices beyond the current vertex count.
            mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles;
        }
 
        /// <summary>
        /// Rebuilds every quad in world space as a billboard spanned by the camera's right and up
        /// axes, then submits the mesh for this camera for one frame only. A name the anchor lookup
        /// cannot resolve puts the quad at the owner with zero alpha.
        /// </summary>
        internal void Draw(Camera camera, Func<string, Transform> anchor, Transform owner, float opacity)
        {
            Vector3 right = camera.transform.right, up = camera.transform.up;
            for (int i = 0; i < Count; i++)
            {
                Transform source = anchor(Anchors[i % Anchors.Length]);
                // Each wisp repeats its life about every 3.7 seconds (1 / .27). Phases step by the
                // golden-ratio fraction and angles by the golden angle, so the wisps stay spread
                // out in time and around the anchor.
                float life = Mathf.Repeat(Time.time * .27f + i * .618034f, 1f), angle = i * 2.399963f + Time.time * .22f;
                // sin² of π·life is 0 at the start and end of a life and 1 at its middle; at life
                // .25 it is .5.
                float fade = Mathf.Sin(life * Mathf.PI); fade *= fade;
                // A wisp rises from -.22 to +.33 over its life while circling on a .18 by .16
                // ellipse, in the owner's rotated frame.
                Vector3 local = new Vector3(Mathf.Cos(angle) * .18f, (life - .4f) * .55f, Mathf.Sin(angle) * .16f);
                Vector3 center = (source ? source.position : owner.position) + owner.rotation * local;
                // Fixed per-quad half-sizes: width ranges .195 to .285 and depth .27 to .43.
                float width = .24f + .045f * Mathf.Sin(i * 1.7f), depth = .35f + .08f * Mathf.Sin(i * 2.3f);
                float spin = .25f * Mathf.Sin(Time.time * .5f + i);
                // Both axes are turned in the camera plane by the same spin of up to ±.25 rad, so
                // they stay perpendicular.
                Vector3 widthAxis = (right * Mathf.Cos(spin) + up * Mathf.Sin(spin)) * width;
                Vector3 depthAxis = (-right * Mathf.Sin(spin) + up * Mathf.Cos(spin)) * depth;
                int vertex = i * 4;
                vertices[vertex] = center - widthAxis - depthAxis;
                vertices[vertex + 1] = center + widthAxis - depthAxis;
                vertices[vertex + 2] = center - widthAxis + depthAxis;
                vertices[vertex + 3] = center + widthAxis + depthAxis;
                // Peak alpha is .075, which the fade and the owner's opacity scale down.
                Color color = new Color(.12f, .65f, .055f, source ? .075f * fade * opacity : 0f);
                for (int j = 0; j < 4; j++) colors[vertex + j] = color;
            }
            // The bounds must be recalculated because the world-space vertices move each frame;
            // stale bounds could get the mesh culled.
            mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds();
            Graphics.DrawMesh(mesh, Matrix4x4.identity, material, LayerIndex.defaultLayer.intVal,
                              camera, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }
 
        /// <summary>
        /// These Unity objects are not freed by garbage collection and must be destroyed
        /// explicitly.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(texture);
        }
 
    }
    /// <summary>
    /// The high execution order runs this LateUpdate after scripts of lower order, so its tint and
    /// fill are applied last.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class QuarezoBatteryIcon : MonoBehaviour
    {
        private SkillIcon icon;
        private Image fill;
        /// <summary>
        /// shown is the displayed fill, chargeVelocity is SmoothDamp's state and previousCharge is
        /// the last target.
        /// </summary>
        private float shown, chargeVelocity, previousCharge;
        private CharacterBody displayedBody;
        private bool tinted;
        /// <summary>
        /// The icon color read just before each tint; Restore writes it back.
        /// </summary>
        private Color previousColor;
        private void Awake() { icon = GetComponent<SkillIcon>(); }
        private void LateUpdate()
        {
            GenericSkill skill = icon ? icon.targetSkill : null;
            CharacterBody body = skill ? skill.GetComponent<CharacterBody>() : null;
            QuarezoController controller = body ? body.GetComponent<QuarezoController>() : null;
            // Only the secondary skill of a body with QuarezoController gets the battery look; any
            // other skill restores the original tint.
            if (!body || !controller || skill != body.skillLocator.secondary) { Restore(); return; }
            if (!icon.iconImage) return;
            // The fill is created once as a child of the icon image and ignores raycasts, so
            // clicks reach the icon.
            if (!fill)
            {
                GameObject go = new GameObject("QuarezoBatteryIconFill",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.transform.SetParent(icon.iconImage.transform, false);
                fill = go.GetComponent<Image>(); fill.raycastTarget = false;
            }
            // A new body resets smoothing so its bar does not ease from the previous body's value.
            if (displayedBody != body) { shown = 0f; chargeVelocity = 0f; previousCharge = 0f; displayedBody = body; }
            float target = Mathf.Clamp01(controller.ChargeFraction);
            // When the charge falls to zero from a positive value, the bar snaps empty. Otherwise
            // it eases over .16 s of unscaled time, so pausing or time scaling does not slow it.
            if (target == 0f && previousCharge > 0f) { shown = 0f; chargeVelocity = 0f; }
            else shown = Mathf.SmoothDamp(shown, target, ref chargeVelocity, .16f, float.PositiveInfinity, Time.unscaledDeltaTime);
            previousCharge = target;
            // At 20 or more stacks of Charge the bar counts as full, and it snaps to 1 once within
            // .001, since SmoothDamp only approaches its target.
            bool full = body.GetBuffCount(QuarezoPlugin.Charge) >= 20;
            if (full && 1f - shown < .001f) shown = 1f;
            previousColor = icon.iconImage.color; tinted = true;
            // The base icon is darkened while keeping its alpha; the fill draws the same sprite
            // brighter, revealed from the bottom by fillAmount.
            icon.iconImage.color = new Color(.22f, .25f, .23f, previousColor.a);
            fill.sprite = icon.iconImage.sprite; fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical; fill.fillOrigin = (int)Image.OriginVertical.Bottom;
            fill.preserveAspect = icon.iconImage.preserveAspect;
            fill.fillAmount = shown;
            fill.color = full ? new Color(.65f, 1f, .72f, previousColor.a) : new Color(.7f, .92f, .78f, previousColor.a);
            RectTransform rect = fill.rectTransform;
            // Stretches the fill to exactly cover the icon image.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            fill.enabled = shown > 0f;
        }
        /// <summary>
        /// Can run repeatedly; it clears all smoothing state so the next binding starts empty.
        /// </summary>
        private void Restore()
        {
            if (fill) fill.enabled = false;
            if (tinted && icon && icon.iconImage) icon.iconImage.color = previousColor;
            tinted = false; shown = 0f; chargeVelocity = 0f; previousCharge = 0f; displayedBody = null;
        }
        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); if (fill) UnityEngine.Object.Destroy(fill.gameObject); }
    }
    public sealed class QuarezoHybridEffects : MonoBehaviour
    {
        /// <summary>
        /// Arc a runs from AuraA[a] to AuraB[a]. Aura uses the 6 pairs and reanimation uses the 16
        /// ReviveA/ReviveB pairs, which match the active counts in BeforeCamera.
        /// </summary>
        private static readonly string[] AuraA = { "shoulder_bolt_l_fx", "shoulder_bolt_l_fx", "forearm_bolt_l_fx", "shoulder_bolt_r_fx", "spine_1", "forearm_bolt_l_fx" };
        private static readonly string[] AuraB = { "shoulder_bolt_r_fx", "forearm_bolt_l_fx", "hand_L", "spine_2", "arm_upper_L", "spine_1" };
        private static readonly string[] ReviveA = { "chest_upper_fx", "chest_upper_fx", "chest_lower_fx", "pelvis_upper_fx", "pelvis_upper_fx", "neck_fx",
                                                     "l_arm_upper_fx", "r_arm_upper_fx", "l_arm_lower_fx", "r_arm_lower_fx", "l_boot_upper_fx",
                                                     "r_boot_upper_fx", "neck_fx", "chest_lower_fx", "chest_upper_fx", "pelvis_upper_fx" };
        private static readonly string[] ReviveB = { "l_arm_upper_fx", "r_arm_upper_fx", "pelvis_upper_fx", "l_boot_upper_fx", "r_boot_upper_fx",
                                                     "chest_upper_fx", "l_arm_lower_fx", "r_arm_lower_fx", "l_hand_fx", "chest_upper_fx",
                                                     "l_boot_lower_fx", "r_boot_lower_fx", "l_hand_fx", "r_arm_upper_fx", "l_boot_upper_fx",
                                                     "r_arm_lower_fx" };
        private readonly List<LineRenderer> arcs = new List<LineRenderer>();
        /// <summary>
        /// Scratch buffer refilled for each arc before SetPositions.
        /// </summary>
        private readonly Vector3[] points = new Vector3[6];
        private CharacterBody body;
        private QuarezoVisual visual;
        private QuarezoNativeAttachments sockets;
        private QuarezoReanimationDriver revive;
        private Dictionary<string, Transform> bones;
        private Material material;
        private QuarezoAuraMist mist;
        /// <summary>
        /// Eased between 0 and 1, so the mist fades instead of popping.
        /// </summary>
        private float mistOpacity;
        /// <summary>
        /// Camera.onPreCull is static, so the handler is removed again in OnDisable.
        /// </summary>
        private void OnEnable() { Camera.onPreCull += BeforeCamera; }
        private void OnDisable() { Camera.onPreCull -= BeforeCamera; Hide(); }
        private void Start() { body = GetComponent<CharacterBody>(); revive = GetComponent<QuarezoReanimationDriver>(); }
        /// <summary>
        /// Fails until the body, QuarezoNativeEffects.ExtendedReady and a visual are all present.
        /// The bone map is rebuilt whenever the visual changes. The first success builds the
        /// material, mist and arcs, and the material check skips that on later calls.
        /// </summary>
        private bool Bind()
        {
            if (!body || !QuarezoNativeEffects.ExtendedReady) return false;
            QuarezoVisual v = body.GetComponent<QuarezoController>()?.Visual;
            if (!v) return false;
            if (v != visual)
            {
                visual = v;
                sockets = visual.GetComponent<QuarezoNativeAttachments>();
                bones = new Dictionary<string, Transform>();
                // The first transform with a given name wins; Add would throw on a duplicate.
                foreach (Transform t in visual.GetComponentsInChildren<Transform>(true)) if (!bones.ContainsKey(t.name)) bones.Add(t.name, t);
            }
            if (material) return true;
            mist = new QuarezoAuraMist();
            material = new Material(Native.NativeAssets.OutputShader) { name = "Quarezo hybrid green spark", renderQueue = 3010 };
            material.mainTexture = Native.NativeAssets.TextureResolver("QuarezoNative/bendibeam_mono");
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            material.SetFloat("_SelfIllum", 1f); material.SetFloat("_Overbright", 1.2f);
            material.SetFloat("_AddSelf", 0f); material.SetFloat("_Saturate", 0f); material.SetFloat("_RgbAlpha", 1f);
            // Sixteen arcs, the most that reanimation shows at once.
            for (int i = 0; i < 16; i++)
            {
                GameObject go = new GameObject("Quarezo attached spark " + i);
                go.transform.SetParent(transform, false); go.layer = LayerIndex.defaultLayer.intVal;
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = material; line.useWorldSpace = true; line.positionCount = points.Length;
                line.textureMode = LineTextureMode.Stretch; line.alignment = LineAlignment.View;
                line.numCornerVertices = 1; line.numCapVertices = 0; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows=false;
                // Width tapers to zero at both ends and is widest at 18% of the length.
                line.widthCurve = new AnimationCurve(new Keyframe(0,0),new Keyframe(.18f,1),new Keyframe(.78f,.75f),new Keyframe(1,0));
                line.startColor = new Color(.22f,1f,.12f,.75f); line.endColor = new Color(.36f,1f,.18f,.55f);
                line.enabled = false; arcs.Add(line);
            }
            return true;
        }
        /// <summary>
        /// During reanimation only the revive driver's anchors are used; otherwise a socket is
        /// preferred over a bone of the same name.
        /// </summary>
        private Transform Anchor(string name, bool reanimating)
        {
            if (reanimating) return revive ? revive.EffectAnchor(name) : null;
            Transform socket = sockets ? sockets.Find(name) : null; if (socket) return socket;
            return bones != null && bones.TryGetValue(name, out Transform bone) ? bone : null;
        }
        /// <summary>
        /// Deterministic pseudo-random value in [-1, 1): the fractional part of a large multiple of
        /// a sine. The same tick, arc, point and axis always give the same offset, so an arc keeps
        /// its shape for a whole tick.
        /// </summary>
        private static float Noise(int tick, int arc, int point, int axis)
        {
            float f = Mathf.Sin(tick * 12.9898f + arc * 78.233f + point * 19.191f + axis * 34.71f) * 43758.5453f;
            return Mathf.Repeat(f, 1f) * 2f - 1f;
        }
        private void BeforeCamera(Camera camera)
        {
            // Limiting this to the main camera keeps mistOpacity advancing once per frame instead
            // of once per camera.
            if (camera != Camera.main || !body) return;
            bool reanimating = body.HasBuff(QuarezoPlugin.Reanimating), aura = body.HasBuff(QuarezoPlugin.Aura);
            // A full fade takes .25 s.
            mistOpacity = Mathf.MoveTowards(mistOpacity, aura && !reanimating ? 1f : 0f, Time.deltaTime * 4f);
            // Drawing continues while the mist fades out after the aura ends; if Bind fails,
            // everything is hidden.
            if (!(reanimating || aura || mistOpacity > 0f) || !Bind()) { Hide(); return; }
            if (sockets) sockets.RefreshPose();
            if (mistOpacity > 0f)
                mist.Draw(camera, name => Anchor(name, false), visual.transform, mistOpacity);
            // At 18 ticks per second, arc shapes and visibility change every tick.
            int tick = Mathf.FloorToInt(Time.time * 18f);
            int active = reanimating ? 16 : 6;
            for (int a = 0; a < arcs.Count; a++)
            {
                LineRenderer line = arcs[a];
                // A reanimating arc shows on 3 of every 5 ticks and an aura arc on 2 of every 6,
                // offset per arc. At tick 10, arc 0 shows when reanimating (10 % 5 = 0) but not
                // for the aura (10 % 6 = 4). While only the mist fades, no arc shows.
                bool visible = (reanimating || aura) && a < active && (reanimating ? (tick + a * 3) % 5 < 3 : (tick + a) % 6 < 2);
                if (!visible) { line.enabled = false; continue; }
                Transform first = Anchor(reanimating ? ReviveA[a] : AuraA[a], reanimating), second = Anchor(reanimating ? ReviveB[a] : AuraB[a], reanimating);
                if (!first || !second || first == second) { line.enabled = false; continue; }
                Vector3 start = first.position, end = second.position, lateral = (end - start).normalized;
                // For a vertical arc the cross product with up is near zero, so world right is
                // used instead.
                Vector3 side = Vector3.Cross(lateral, Vector3.up).normalized; if (side.sqrMagnitude < .01f) side = Vector3.right;
                // Jitter is capped at 22% of the arc length, so short arcs stay narrow: a .5 m arc
                // gets .11 even when reanimating.
                Vector3 depth = Vector3.Cross(side, lateral).normalized; float spread = Mathf.Min(reanimating ? .16f : .075f, Vector3.Distance(start,end) * .22f);
                for (int i = 0; i < points.Length; i++)
                {
                    // sin(πt) is 0 at t = 0 and t = 1, so the ends stay pinned to their anchors
                    // while the middle jitters most.
                    float t = i / (float)(points.Length - 1), fade = Mathf.Sin(t * Mathf.PI);
                    points[i] = Vector3.Lerp(start, end, t) + (side * Noise(tick,a,i,0) + depth * Noise(tick,a,i,1)) * spread * fade;
                }
                line.widthMultiplier = reanimating ? .032f : .012f; line.SetPositions(points); line.enabled = true;
            }
        }
        private void Hide() { foreach (LineRenderer line in arcs) if (line) line.enabled = false; }
        private void OnDestroy()
        {
            if (mist != null) mist.Dispose();
            foreach (LineRenderer line in arcs) if (line) UnityEngine.Object.Destroy(line.gameObject);
            if (material) UnityEngine.Object.Destroy(material);
        }
    }
}
