/*
 * Loads baked, block-compressed GPU textures from a directory and caches them. It then builds one
 * spritecard material per renderer definition, with up to five colour layers. Each layer is backed
 * by either a catalog texture, possibly with a sprite sheet, or a generated 64-pixel gradient. The
 * constructor fixes blend, depth-test and per-layer texture state once. Each Draw sets the
 * simulation context's Particle, evaluates per-particle scalars through the simulation's Inputs,
 * picks sheet frames, fills reusable five-slot arrays and submits the mesh with a
 * MaterialPropertyBlock. The catalog keeps the textures it loads, while the material owns its
 * Material and generated gradients, which Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Wish.Quarezo.Native;

namespace Wish.Quarezo.Native {
    /// <summary>
    /// Returned by NativeSheet.Sample; Draw reads the first image rectangles of Frame and
    /// NextFrame, and sends Blend to the shader as _FrameBlend for the first two layers.
    /// </summary>
    public struct SheetSample { public Data Frame, NextFrame, Sequence; public float Blend; }

    public struct SkinResult { public V3 Position, Normal; public float Scale; }

    public sealed class NativeTextureCatalog {
        /// <summary>
        /// Definitions keyed by resource name, read once from native-textures.bytes in the given
        /// directory.
        /// </summary>
        public readonly Data Definitions;
        private readonly string directory;
        /// <summary>
        /// Cache keyed by resource plus a colour-space suffix, so one resource can be loaded twice,
        /// once as sRGB and once as linear.
        /// </summary>
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        public NativeTextureCatalog(string directory) {
            this.directory = directory;
            Definitions = Data.Load(Path.Combine(directory, "native-textures.bytes"));
        }

        /// <summary>
        /// Returns the cached texture or builds it from its baked definition. For example, Get("x")
        /// caches under "x/srgb", and a later Get("x", false) loads a separate linear copy under
        /// "x/linear".
        /// </summary>
        public Texture2D Get(string resource, bool color = true) {
            string cacheKey = resource + (color ? "/srgb" : "/linear");
            Texture2D texture;
            if (textures.TryGetValue(cacheKey, out texture)) return texture;
            Data definition = Definitions[resource];
            // A resource with no baked definition shows up as a null Value and is reported as
            // missing.
            if (definition.Value == null) throw new FileNotFoundException("Original VTEX resource not baked: " + resource);
            TextureFormat format;
            // Only four numeric format codes are accepted, each mapped to a block-compressed Unity
            // format; any other code throws before any file is read.
            switch (definition.I("format", 0)) {
                case 1: format = TextureFormat.DXT1; break;
                case 2: format = TextureFormat.DXT5; break;
                case 20: format = TextureFormat.BC7; break;
                case 27: format = TextureFormat.BC4; break;
                default: throw new NotSupportedException("Original GPU texture format " + definition.I("format", 0));
            }
            // Checked before reading the file, so an unsupported device never loads the bytes.
            if (!SystemInfo.SupportsTextureFormat(format)) throw new NotSupportedException("The graphics device does not support original texture compression " + format);
            // The mip count comes from the baked definition, and the raw data length is checked
            // against gpu_bytes before the texture is created. The last constructor argument marks
            // non-colour textures as linear.
            byte[] data = File.ReadAllBytes(Path.Combine(directory, definition.S("gpu_file", "")));
            if (data.Length != definition.I("gpu_bytes", 0)) throw new InvalidDataException("Original GPU mip chain length mismatch: " + resource);
            texture = new Texture2D(definition.I("width", 0), definition.I("height", 0), format, definition.I("mip_count", 1), !color);
            texture.name = resource;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            // Raw data must be the whole mip chain already in the chosen format, which the length
            // check above guards.
            texture.LoadRawTextureData(data);
            // Uploads without regenerating mips and drops the CPU-side copy, so the texture can't
            // be read or edited from script afterwards.
            texture.Apply(false, true);
            // Cached only after a successful upload, so a failing resource is retried on the next
            // call.
            textures.Add(cacheKey, texture);
            return texture;
        }

        /// <summary>
        /// Callers test the result's Value for null to learn whether the resource has a sprite
        /// sheet.
        /// </summary>
        public Data Sheet(string resource) { return Definitions[resource]["sheet"]; }
    }

    public sealed class NativeSpritecardMaterial : IDisposable {
        /// <summary>
        /// Names are matched after their prefix is stripped, and the array position is the numeric
        /// mode the shader receives, so reordering an entry changes what the shader does.
        /// </summary>
        private static readonly string[] channels = { "RGB", "RGBA", "A", "RGB_A", "RGB_ALPHAMASK", "RGB_RGBMASK", "RGBA_RGBALPHA", "A_RGBALPHA", "RGB_A_RGBALPHA", "R", "G", "B", "RALPHA", "GALPHA", "BALPHA" };
        private static readonly string[] blends = { "MULTIPLY", "MOD2X", "REPLACE", "ADD", "SUBTRACT", "AVERAGE", "LUMINANCE" };
        private static readonly string[] outputs = { "ALPHA", "ADD", "BLEND_ADD", "HALF_BLEND_ADD", "NEG_HALF_BLEND_ADD", "MOD2X", "LIGHTEN" };
        private readonly Data definition;
        private readonly Material material;
        private readonly List<Data> layers = new List<Data>();
        private readonly List<NativeSheet> sheets = new List<NativeSheet>();
        private readonly List<Texture2D> generated = new List<Texture2D>();
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        /// <summary>
        /// Per-layer shader arrays, sized for the five-layer maximum and rewritten on each Draw;
        /// slots past the layer count keep their construction-time zeros.
        /// </summary>
        private readonly Vector4[] modes = new Vector4[5], rects = new Vector4[5], nextRects = new Vector4[5], transforms = new Vector4[5], dynamics = new Vector4[5], controls = new Vector4[5];
        /// <summary>
        /// Set once at construction to 1 for each slot whose texture has a sheet.
        /// </summary>
        private readonly float[] hasSheet = new float[5];
        private readonly Vector4[] texelSizes = new Vector4[5];
        /// <summary>
        /// These multipliers are combined with particle.RenderRandom and wrapped by Frac to give
        /// per-layer, per-control pseudo-random values in [0,1). Which set is used depends on
        /// anySheet, so giving any one layer a sheet changes the random values of every layer.
        /// </summary>
        private readonly float[] layerKeys = { 5657.411f, 169.49466f, 59.664104f, 19.181442f, 3.0533476f };
        private readonly float[] sheetKeys = { 33.658f, 63.17984f, 78.20789f, 146.17879f, 333.92426f };
        private readonly float[] controlKeys = { 1f, 0.2177092f, 0.27271673f, 0.5249507f, 0.3436811f, 0.47799698f, 0.8085732f, 0.30374956f, 0.2248184f };
        private readonly float[] sheetRateKeys = { 1.347f, 3.5802f, 5.734f, 832.234f, 48.376f };
        /// <summary>
        /// True when at least one layer has a sheet; it selects sheetKeys over layerKeys in Value
        /// and in randomized offsets.
        /// </summary>
        private bool anySheet;
        /// <summary>
        /// Index into outputs; 5 and 6 pick special fixed-function blending below.
        /// </summary>
        private readonly int output;

        public NativeSpritecardMaterial(Data renderer, Shader shader, NativeTextureCatalog textures, bool screenSpace = false) {
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("NativeSpritecard shader must be compiled by Unity before use");
            definition = renderer;
            // Created before the try block so that Dispose in the catch can destroy it.
            material = new Material(shader) { name = "Original " + renderer.S("_class", "") };
            // A failed construction releases what it made so far, since no instance is left to dispose.
            try {
                // For example, "PARTICLE_OUTPUT_BLEND_MODE_MOD2X" loses its prefix, becomes
                // "MOD2X" and yields 5.
                output = Index(outputs, renderer.S("m_nOutputBlendMode", "PARTICLE_OUTPUT_BLEND_MODE_ALPHA"), "PARTICLE_OUTPUT_BLEND_MODE_");
                // Mode 5 multiplies source and destination (DstColor × src + SrcColor × dst). Mode
                // 6 adds with One and combines by Max. Every other mode uses premultiplied-style
                // One and OneMinusSrcAlpha.
                material.SetFloat("_SrcBlend", output == 5 ? (float)BlendMode.DstColor : (float)BlendMode.One);
                material.SetFloat("_DstBlend", output == 5 ? (float)BlendMode.SrcColor : output == 6 ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_BlendOp", output == 6 ? (float)BlendOp.Max : (float)BlendOp.Add);
                // Disabling the depth buffer takes precedence over reversing it; with neither
                // flag, LessEqual is used.
                material.SetFloat("_ZTest", renderer.B("m_bDisableZBuffering", false) ? (float)CompareFunction.Always : renderer.B("m_bReverseZBuffering", false) ? (float)CompareFunction.Greater : (float)CompareFunction.LessEqual);
                // Screen-space rendering ignores depth entirely and draws in a late queue,
                // overriding the depth test chosen above.
                if (screenSpace) {
                    material.SetFloat("_ZTest", (float)CompareFunction.Always);
                    material.SetFloat("_ScreenSpace", 1f);
                    material.renderQueue = 4000;
                }
                // Disabled layers take no slot, so slot numbers stay contiguous from 0.
                foreach (Data layer in renderer["m_vecTexturesInput"].Items) {
                    if (!Simulation.Enabled(layer)) continue;
                    // Raised only when a sixth usable layer is reached; layers skipped above or
                    // below don't count toward the limit.
                    if (layers.Count == 5) throw new NotSupportedException("More than five original spritecard color layers");
                    int slot = layers.Count;
                    Data controls = layer["m_TextureControls"];
                    int effect = Effect(layer.S("m_nTextureType", "SPRITECARD_TEXTURE_DEFAULT"));
                    Texture2D texture;
                    NativeSheet sheet = null;
                    // The gradient replaces any texture. It is 64 pixels wide, linear, opaque and
                    // has no sheet, and it wraps or clamps according to the layer's clamp flag.
                    if (layer.B("m_bReplaceTextureWithGradient", false)) {
                        texture = new Texture2D(64, 1, TextureFormat.RGBA32, false, false) { name = "Original spritecard gradient", filterMode = FilterMode.Bilinear, wrapMode = controls.B("m_bClampUVs", false) ? TextureWrapMode.Clamp : TextureWrapMode.Repeat };
                        Color[] pixels = new Color[64];
                        // Samples the gradient at i/64, so t runs from 0 to 63/64 and never
                        // reaches 1.
                        for (int i = 0; i < 64; i++) { V3 color = Inputs.Gradient(layer["m_Gradient"], i / 64f); pixels[i] = new Color(color.X, color.Y, color.Z, 1f); }
                        // Tracked in generated because this class created it and Dispose must
                        // destroy it.
                        texture.SetPixels(pixels); texture.Apply(false, true); generated.Add(texture);
                    } else {
                        string resource = layer.S("m_hTexture", "");
                        // A layer with neither a gradient nor a texture resource is dropped and
                        // gets no slot.
                        if (resource.Length == 0) continue;
                        // Always loaded as sRGB, through the catalog's shared cache.
                        texture = textures.Get(resource);
                        Data map = textures.Sheet(resource);
                        if (map.Value != null) { sheet = new NativeSheet(map); hasSheet[slot] = 1f; anySheet = true; }
                    }
                    // Packs x = effect (0–4), y = channel-mix index, z = blend index and w = 1
                    // when UVs are clamped. Draw tests x == 2 for colour-lookup layers.
                    modes[slot] = new Vector4(effect, Index(channels, layer.S("m_nTextureChannels", "SPRITECARD_TEXTURE_CHANNEL_MIX_RGBA"), "SPRITECARD_TEXTURE_CHANNEL_MIX_"), Index(blends, layer.S("m_nTextureBlendMode", "SPRITECARD_TEXTURE_BLEND_MULTIPLY"), "SPRITECARD_TEXTURE_BLEND_"), controls.B("m_bClampUVs", false) ? 1f : 0f);
                    // Packed as (1/width, 1/height, width, height).
                    texelSizes[slot] = new Vector4(1f / texture.width, 1f / texture.height, texture.width, texture.height);
                    material.SetTexture("_Layer" + slot, texture);
                    layers.Add(layer); sheets.Add(sheet);
                }
                // Draw reads sheets[0] unconditionally, so a material must have at least one
                // layer.
                if (layers.Count == 0) throw new InvalidOperationException("Original renderer has no baked color layers");
                material.SetFloat("_LayerCount", layers.Count);
                material.SetFloat("_OutputMode", output);
                material.SetFloat("_UnsignedBlendAlpha", 1f);
                material.SetFloat("_ClampLayers", 1f);
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Strips the prefix when present; bare names are accepted too. For example,
        /// "SPRITECARD_TEXTURE_BLEND_ADD" with prefix "SPRITECARD_TEXTURE_BLEND_" gives "ADD",
        /// which is index 3 in blends. An unknown name throws with the prefixed name.
        /// </summary>
        private static int Index(string[] values, string value, string prefix) {
            if (value.StartsWith(prefix, StringComparison.Ordinal)) value = value.Substring(prefix.Length);
            int index = Array.IndexOf(values, value);
            if (index < 0) throw new NotSupportedException(prefix + value);
            return index;
        }
        /// <summary>
        /// Maps the texture type to the shader's effect number; 2, the 1D colour lookup, gets
        /// special control packing in Draw.
        /// </summary>
        private static int Effect(string type) {
            switch (type) {
                case "SPRITECARD_TEXTURE_DEFAULT": return 0;
                case "SPRITECARD_TEXTURE_ZOOM": return 1;
                case "SPRITECARD_TEXTURE_1D_COLOR_LOOKUP": return 2;
                case "SPRITECARD_TEXTURE_UVDISTORTION": return 3;
                case "SPRITECARD_TEXTURE_UVDISTORTION_ZOOM": return 4;
                default: throw new NotSupportedException(type);
            }
        }
        /// <summary>
        /// Turns a per-particle scale mode into a multiplier. NONE gives 1, so multiplying by it
        /// leaves a value unchanged, and the age-based modes add 1 so they also start at 1 at age
        /// 0. Several modes read particle scalar fields directly. NEG_RANDOM maps random in [0,1)
        /// to [-1,1). For NEG_RANDOM_TIME, random 0.25 gives signed −0.5, and at age 2 the result
        /// is 2 × −0.5 + (−1) = −2.
        /// </summary>
        private float ParticleValue(string mode, float random, float age, float rate, Particle p) {
            switch (mode) {
                case "SPRITECARD_TEXTURE_PP_SCALE_NONE": return 1f;
                case "SPRITECARD_TEXTURE_PP_SCALE_PARTICLE_AGE": return age + 1f;
                case "SPRITECARD_TEXTURE_PP_SCALE_ANIMATION_FRAME": return age * rate + 1f;
                case "SPRITECARD_TEXTURE_PP_SCALE_SHADER_EXTRA_DATA1": return p.S[39];
                case "SPRITECARD_TEXTURE_PP_SCALE_SHADER_EXTRA_DATA2": return p.S[40];
                case "SPRITECARD_TEXTURE_PP_SCALE_PARTICLE_ALPHA": return p.S[7];
                case "SPRITECARD_TEXTURE_PP_SCALE_SHADER_RADIUS": return p.S[3];
                case "SPRITECARD_TEXTURE_PP_SCALE_ROLL": return p.S[4];
                case "SPRITECARD_TEXTURE_PP_SCALE_YAW": return p.S[12];
                case "SPRITECARD_TEXTURE_PP_SCALE_PITCH": return p.S[20];
                case "SPRITECARD_TEXTURE_PP_SCALE_RANDOM": return random;
                case "SPRITECARD_TEXTURE_PP_SCALE_NEG_RANDOM": return (random - .5f) * 2f;
                case "SPRITECARD_TEXTURE_PP_SCALE_RANDOM_TIME": return age * random + 1f;
                case "SPRITECARD_TEXTURE_PP_SCALE_NEG_RANDOM_TIME": float signed = (random - .5f) * 2f; return age * signed + Mathf.Sign(signed);
                default: throw new NotSupportedException(mode);
            }
        }
        /// <summary>
        /// Fractional part that is always in [0,1), even for negatives: Frac(-0.25) = 0.75.
        /// </summary>
        private static float Frac(float x) { return x - Mathf.Floor(x); }
        /// <summary>
        /// Hashes RenderRandom with a layer key and a control key into [0,1) and feeds that to
        /// ParticleValue. A missing mode name defaults to NONE, giving 1. Controls 0–6 are the
        /// per-particle channels; 7 and 8 are used only for randomized offsets in Draw.
        /// </summary>
        private float Value(Data tc, string name, int layer, int control, float age, float rate, Particle particle) {
            float key = (anySheet ? sheetKeys : layerKeys)[layer] * controlKeys[control];
            float hash = Frac(particle.RenderRandom * key);
            return ParticleValue(tc.S(name, "SPRITECARD_TEXTURE_PP_SCALE_NONE"), hash, age, rate, particle);
        }

        /// <summary>
        /// Reads the first image's uncropped bounds as (minX, minY, maxX, maxY).
        /// </summary>
        private static Vector4 Rect(Data frame) {
            Data image = frame["images"][0];
            return new Vector4((float)image["uncropped_min"][0].Number(0), (float)image["uncropped_min"][1].Number(0), (float)image["uncropped_max"][0].Number(0), (float)image["uncropped_max"][1].Number(0));
        }
        /// <summary>
        /// Expresses the cropped bounds as fractions of the uncropped bounds. For example,
        /// uncropped 0..1 and cropped 0.25..0.75 give (0.25, 0.25, 0.75, 0.75).
        /// </summary>
        private static Vector4 Window(Data frame) {
            Data image = frame["images"][0];
            Vector4 raw = Rect(frame);
            return new Vector4(((float)image["cropped_min"][0].Number(0) - raw.x) / (raw.z - raw.x), ((float)image["cropped_min"][1].Number(0) - raw.y) / (raw.w - raw.y), ((float)image["cropped_max"][0].Number(0) - raw.x) / (raw.z - raw.x), ((float)image["cropped_max"][1].Number(0) - raw.y) / (raw.w - raw.y));
        }

        /// <summary>
        /// Computes the same colour and opacity that Draw builds for _ParticleColor, without Draw's
        /// resource and distance factors. Unlike Draw, it leaves sim.Context.Particle set to p.
        /// </summary>
        public Color VertexColor(Simulation sim, Particle p) {
            sim.Context.Particle = p;
            V3 scale = sim.Inputs.Vector(definition["m_vecColorScale"], sim.Context, new V3(1, 1, 1));
            V3 color = NativeColorBlend.Apply(definition.S("m_nColorBlendType", "PARTICLE_COLOR_BLEND_MULTIPLY"), p.V[6], scale, false, false);
            // A negative field index turns off the second alpha factor; the default reads scalar
            // field 16.
            int alpha = definition.I("m_nAlpha2Field", 16);
            float alpha2 = alpha < 0 ? 1f : p.S[alpha];
            float opacity = p.S[7] * alpha2 * sim.Inputs.Scalar(definition["m_flAlphaScale"], sim.Context, 1);
            Color linear = new Color(color.X, color.Y, color.Z, opacity);
            // Alpha is reassigned after the conversion so it stays exactly the computed opacity.
            if (definition.B("m_bGammaCorrectVertexColors", true)) { linear = linear.linear; linear.a = opacity; }
            return linear;
        }

        /// <summary>
        /// Evaluates every per-layer and per-material value for one particle and queues one mesh
        /// draw for the given camera. unit scales the depth bias and feathering distances into
        /// scene units.
        /// </summary>
        public void Draw(Mesh mesh, Matrix4x4 matrix, Simulation simulation, Particle particle, Camera camera, float unit, bool vertexColors = false, float distanceFade = 1f) {
            InputContext context = simulation.Context; Inputs inputs = simulation.Inputs; context.Particle = particle;
            // Particle age in seconds; the alpha-reference values below use it, while layer
            // animation uses frameAge.
            float age = context.Age - particle.Born;
            float animationRate = definition.F("m_flAnimationRate", .1f);
            float frameAge = age;
            string animationType = definition.S("m_nAnimationType", "ANIMATION_TYPE_FIXED_RATE");
            if (animationType == "ANIMATION_TYPE_MANUAL_FRAMES") animationRate = 1f;
            // Behaviour version 10 and up (the default is 10) enables fit-to-lifetime and manual
            // frames; earlier versions animate on raw age. For example, with fit lifetime, age 0.5
            // and lifetime field 2 give frameAge 0.25, and a lifetime of 0 or less gives 0.
            if (!(simulation.Definition.I("m_nBehaviorVersion", 10) < 10)) {
                if (animationType == "ANIMATION_TYPE_FIT_LIFETIME") frameAge = particle.S[1] > 0 ? age / particle.S[1] : 0;
                if (animationType == "ANIMATION_TYPE_MANUAL_FRAMES") frameAge = particle.S[38];
            }
            // Sequence ids are rounded from particle fields and turned into positions in layer 0's
            // sheet. Layer 0 uses sequenceA and every later layer uses sequenceB.
            int sequenceA = SequenceOrdinal(sheets[0], (int)Math.Round(particle.S[9]));
            int sequenceB = SequenceOrdinal(sheets[0], (int)Math.Round(particle.S[13]));
            Vector4 frameBlend = Vector4.zero, crop = new Vector4(0, 0, 1, 1);
            for (int i = 0; i < layers.Count; i++) {
                Data layer = layers[i], controlsData = layer["m_TextureControls"];
                bool sheeted = sheets[i] != null;
                // Sheeted layers ignore the per-particle scale, offset, rotation, zoom and
                // distortion modes.
                float perParticleScale = sheeted ? 1f : Value(controlsData, "m_nPerParticleScale", i, 0, frameAge, animationRate, particle);
                float scaleU = inputs.Scalar(controlsData["m_flFinalTextureScaleU"], context, 1);
                float scaleV = inputs.Scalar(controlsData["m_flFinalTextureScaleV"], context, 1);
                float offsetU = inputs.Scalar(controlsData["m_flFinalTextureOffsetU"], context, 0);
                float offsetV = inputs.Scalar(controlsData["m_flFinalTextureOffsetV"], context, 0);
                if (!sheeted) { offsetU *= Value(controlsData, "m_nPerParticleOffsetU", i, 1, frameAge, animationRate, particle); offsetV *= Value(controlsData, "m_nPerParticleOffsetV", i, 2, frameAge, animationRate, particle); }
                // Adds a stable per-particle random shift in [0,1) to each offset, hashed with
                // control keys 7 and 8.
                if (!sheeted && controlsData.B("m_bRandomizeOffsets", false)) {
                    float key = anySheet ? sheetKeys[i] : layerKeys[i];
                    offsetU += Frac(particle.RenderRandom * key * controlKeys[7]); offsetV += Frac(particle.RenderRandom * key * controlKeys[8]);
                }
                transforms[i] = new Vector4(scaleU * perParticleScale, scaleV * perParticleScale, offsetU, offsetV);
                float rotation = inputs.Scalar(controlsData["m_flFinalTextureUVRotation"], context, 0);
                // The per-particle rotation value also scales the degree-to-radian conversion. For
                // sheeted layers rotation stays unconverted because it is reused below as a
                // playback-rate factor.
                if (!sheeted) rotation *= Mathf.Deg2Rad * Value(controlsData, "m_nPerParticleRotation", i, 3, frameAge, animationRate, particle);
                dynamics[i] = new Vector4(sheeted ? 0f : rotation, inputs.Scalar(controlsData["m_flDistortion"], context, 0), inputs.Scalar(controlsData["m_flZoomScale"], context, 0), inputs.Scalar(layer["m_flTextureBlend"], context, 1));
                // For non-sheeted layers x is zoom and y is distortion times blend; sheeted layers
                // get neutral values.
                controls[i] = sheeted ? new Vector4(1, 1, 0, 0) : new Vector4(Value(controlsData, "m_nPerParticleZoom", i, 4, frameAge, animationRate, particle), Value(controlsData, "m_nPerParticleDistortion", i, 5, frameAge, animationRate, particle) * Value(controlsData, "m_nPerParticleBlend", i, 6, frameAge, animationRate, particle), 0, 0);
                // Colour-lookup layers instead receive the offsets, the V offset divided by the V
                // scale, the inverse U scale and the blend. Each scale is floored at 1e-7 so zero
                // never divides.
                if ((int)modes[i].x == 2) controls[i] = new Vector4(offsetU, offsetV / Mathf.Max(0.0000001f, scaleV * perParticleScale), 1f / Mathf.Max(0.0000001f, scaleU * perParticleScale), sheeted ? 1f : Value(controlsData, "m_nPerParticleBlend", i, 6, frameAge, animationRate, particle));
                // Reset on each draw so non-sheeted layers sample the full texture.
                rects[i] = nextRects[i] = new Vector4(0, 0, 1, 1);
                if (sheeted) {
                    Data sequences = sheets[i].Definition["sequences"]; int requested = i == 0 ? sequenceA : sequenceB;
                    // A sequence position out of range falls back to the sheet's first sequence.
                    if (requested < 0 || requested >= sequences.Count) requested = 0;
                    Data sequence = sequences[requested];
                    // Playback rate factor: rotation times the layer's per-particle rotation
                    // value, hashed with sheetRateKeys. A zero result becomes 1, so the animation
                    // never freezes from it.
                    float local = rotation * ParticleValue(controlsData.S("m_nPerParticleRotation", "SPRITECARD_TEXTURE_PP_SCALE_NONE"), Frac(particle.RenderRandom * sheetRateKeys[i]), frameAge, animationRate, particle);
                    if (local == 0) local = 1f;
                    // Sample time is frameAge × rate × factor, then × total_time unless the sheet
                    // animates in frames per second. For example, frameAge 2, rate 0.1, factor 1
                    // and total_time 3 give 0.6.
                    float sample = frameAge * animationRate * local * (definition.B("m_bAnimateInFPS", false) ? 1 : sequence.F("total_time", 0));
                    SheetSample selected = sheets[i].Sample(sequence.I("id", 0), sample);
                    rects[i] = Rect(selected.Frame); nextRects[i] = Rect(selected.NextFrame);
                    // _FrameBlend only has room for the first two layers' blend weights, in x and
                    // y.
                    if (i < 2) frameBlend[i] = selected.Blend;
                    // The crop window is the union of the current and next frames of layer 0, so
                    // blending between them never clips either frame.
                    if (i == 0) { Vector4 a = Window(selected.Frame), b = Window(selected.NextFrame); crop = new Vector4(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.z, b.z), Math.Max(a.w, b.w)); }
                }
            }
            // Cropping is on by default only when layer 0 is sheeted and every other layer is a
            // colour lookup. A FORCE_ON override still needs layer 0's sheet, and FORCE_OFF always
            // disables it.
            bool crossFade = sheets[0] != null; for (int i = 1; i < layers.Count; i++) if ((int)modes[i].x != 2) crossFade = false;
            string crop0 = definition.S("m_nCropTextureOverride", ""); if (crop0.EndsWith("FORCE_ON")) crossFade = sheets[0] != null; if (crop0.EndsWith("FORCE_OFF")) crossFade = false;
            V3 s = inputs.Vector(definition["m_vecColorScale"], context, new V3(1, 1, 1));
            V3 c = NativeColorBlend.Apply(definition.S("m_nColorBlendType", "PARTICLE_COLOR_BLEND_MULTIPLY"), particle.V[6], s, false, false);
            Color vertex = new Color(c.X, c.Y, c.Z, particle.S[7] * (definition.I("m_nAlpha2Field", 16) < 0 ? 1f : particle.S[definition.I("m_nAlpha2Field", 16)]) * inputs.Scalar(definition["m_flAlphaScale"], context, 1));
            if (definition.B("m_bGammaCorrectVertexColors", true)) { float alpha = vertex.a; vertex = vertex.linear; vertex.a = alpha; }
            // Resources whose path contains this substring draw at 0.55 opacity; all others use 1.
            float shellTranslation = simulation.Resource.Contains("/frank_painaura_") ? 0.55f : 1f;
            // Multiplying the Color by distanceFade scales all four channels, alpha included.
            vertex.a *= shellTranslation; vertex *= distanceFade;
            // The block is shared across draws, so earlier values are cleared first.
            properties.Clear();
            // With vertex colours the shader gets white plus a flag and only the opacity factor;
            // otherwise the computed colour carries everything.
            properties.SetFloat("_EffectOpacity", vertexColors ? shellTranslation : 1f);
            properties.SetVector("_ParticleColor", vertexColors ? Color.white : vertex);
            properties.SetFloat("_UseVertexColors", vertexColors ? 1f : 0f);
            // Any non-empty feathering mode string, or vertex-colour drawing, turns on the
            // camera's depth texture for later frames.
            if (vertexColors || definition.S("m_nFeatheringMode", "").Length > 0) camera.depthTextureMode |= DepthTextureMode.Depth;
            // The arrays are always passed at full length five, so the shader sees a fixed size.
            properties.SetVectorArray("_LayerTexelSize", texelSizes);
            properties.SetVectorArray("_LayerModes", modes); properties.SetVectorArray("_LayerRect", rects); properties.SetVectorArray("_NextRect", nextRects); properties.SetVectorArray("_LayerTransform", transforms); properties.SetVectorArray("_LayerDynamics", dynamics); properties.SetVectorArray("_LayerControls", controls); properties.SetFloatArray("_LayerHasSheet", hasSheet);
            properties.SetVector("_FrameBlend", frameBlend); properties.SetVector("_CropWindow", crop); properties.SetFloat("_CropFrames", crossFade ? 1 : 0);
            properties.SetFloat("_BlendFrames", definition.B("m_bBlendFramesSeq0", true) ? 1 : 0);
            properties.SetFloat("_MaxLuminanceFrameBlend", 0);
            properties.SetFloat("_SelfIllum", inputs.Scalar(definition["m_flSelfIllumAmount"], context, 0));
            properties.SetFloat("_Diffuse", inputs.Scalar(definition["m_flDiffuseAmount"], context, 1));
            properties.SetFloat("_Overbright", inputs.Scalar(definition["m_flOverbrightFactor"], context, 1));
            properties.SetFloat("_AddSelf", inputs.Scalar(definition["m_flAddSelfAmount"], context, 0));
            properties.SetFloat("_Saturate", 0); properties.SetFloat("_Desaturation", inputs.Scalar(definition["m_flDesaturation"], context, 0));
            properties.SetFloat("_DepthBias", inputs.Scalar(definition["m_flDepthBias"], context, 0) * unit);
            // Maps source alpha lo to 0 and hi to 1. For example, lo 0.2 and hi 0.6 give scale 2.5
            // and offset −0.5, so alpha 0.4 becomes 0.5. Equal bounds give scale 0.
            float lo = inputs.Scalar(definition["m_flSourceAlphaValueToMapToZero"], context, 0), hi = inputs.Scalar(definition["m_flSourceAlphaValueToMapToOne"], context, 1), scale = hi == lo ? 0f : 1f / (hi - lo);
            properties.SetVector("_AlphaRemap", new Vector4(scale, -lo * scale, 0, 0));
            string referenceMode = definition.S("m_nPerParticleAlphaReference", "SPRITECARD_TEXTURE_PP_SCALE_NONE"), bandMode = definition.S("m_nPerParticleAlphaRefWindow", "SPRITECARD_TEXTURE_PP_SCALE_NONE");
            bool alphaReference = referenceMode != "SPRITECARD_TEXTURE_PP_SCALE_NONE", alphaBand = bandMode != "SPRITECARD_TEXTURE_PP_SCALE_NONE";
            // Fixed multipliers give the reference centre and band their own random hashes,
            // separate from the layer hashes.
            float center = ParticleValue(referenceMode, Frac(particle.RenderRandom * 17.134f), age, animationRate, particle);
            float band = ParticleValue(bandMode, Frac(particle.RenderRandom * 23.827f), age, animationRate, particle);
            float feather = inputs.Scalar(definition["m_flAlphaReferenceSoftness"], context, 0);
            string alphaRefType = definition.S("m_nAlphaReferenceType", "PARTICLE_ALPHA_REFERENCE_ALPHA_ALPHA");
            properties.SetFloat("_AlphaReference", alphaReference ? 1 : 0);
            // With a band active the softness is split in half between z and w; without one, all
            // of it goes in w.
            properties.SetVector("_AlphaReferenceBand", new Vector4(center, band, alphaBand ? feather * .5f : 0, alphaBand ? feather * .5f : feather));
            // x flags the reference types beginning OPAQUE and y flags the types ending OPAQUE.
            properties.SetVector("_AlphaReferenceOpaque", new Vector4(alphaRefType == "PARTICLE_ALPHA_REFERENCE_OPAQUE_ALPHA" || alphaRefType == "PARTICLE_ALPHA_REFERENCE_OPAQUE_OPAQUE" ? 1 : 0, alphaRefType == "PARTICLE_ALPHA_REFERENCE_ALPHA_OPAQUE" || alphaRefType == "PARTICLE_ALPHA_REFERENCE_OPAQUE_OPAQUE" ? 1 : 0, 0, 0));
            bool feathering = definition.S("m_nFeatheringMode", "PARTICLE_DEPTH_FEATHERING_OFF") != "PARTICLE_DEPTH_FEATHERING_OFF";
            properties.SetFloat("_Feathering", feathering ? 1 : 0);
            // Feathering distances are scaled by unit, like the depth bias.
            properties.SetVector("_FeatheringRange", new Vector4(inputs.Scalar(definition["m_flFeatheringMinDist"], context, 0) * unit, inputs.Scalar(definition["m_flFeatheringMaxDist"], context, 0) * unit, 0, 0));
            properties.SetFloat("_FeatheringFilter", inputs.Scalar(definition["m_flFeatheringFilter"], context, 1));
            // Queued for the given camera only, with shadows and shadow receiving off and light
            // probes blended.
            Graphics.DrawMesh(mesh, matrix, material, 0, camera, 0, properties, ShadowCastingMode.Off, false, null, UnityEngine.Rendering.LightProbeUsage.BlendProbes);
            // Clears the particle so later context evaluations don't read this particle by
            // mistake.
            context.Particle = null;
        }
        /// <summary>
        /// Finds the position of the sequence whose id matches. An unmatched id gives 0, and
        /// without a sheet the id is returned unchanged for Draw's range check.
        /// </summary>
        private static int SequenceOrdinal(NativeSheet sheet, int id) { if (sheet == null) return id; Data sequences = sheet.Definition["sequences"]; for (int i = 0; i < sequences.Count; i++) if (sequences[i].I("id", 0) == id) return i; return 0; }
        /// <summary>
        /// Destroys only what this object created; catalog textures stay cached and owned by the
        /// catalog.
        /// </summary>
        public void Dispose() { UnityEngine.Object.Destroy(material); foreach (Texture2D texture in generated) UnityEngine.Object.Destroy(texture); }
    }
}
