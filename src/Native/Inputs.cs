/*
 * Turns data-driven particle inputs into floats and vectors. Scalar picks a value source from
 * m_nType, such as a literal, a random draw, an age, a control point component, the particle
 * number, noise or a particle attribute. Literal and random sources return directly, and the other
 * sources are reshaped by Map. Vector handles three-component inputs in the same way and calls
 * Scalar for component and gradient inputs. All random draws and per-particle state come from the
 * InputContext that is passed in, and any unsupported type or mode throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Wish.Quarezo.Native {
public sealed class Inputs {
    /// <summary>
    /// Curve objects built by Map, keyed by the Data of the input, so each curve's key slopes are
    /// computed once per Inputs instance and reused on every later evaluation.
    /// </summary>
    private readonly Dictionary<Data, Curve> curves = new Dictionary<Data, Curve>();

    /// <summary>
    /// Max is applied before Min, so when lo &gt; hi the result is always hi.
    /// </summary>
    public static float Clamp(float x, float lo, float hi) { return Math.Min(Math.Max(x, lo), hi); }

    public float Scalar(Data q, InputContext c, float fallback = 0) {
        // A missing value gives the fallback, and a bare number is used as a constant without any
        // mapping.
        if (q.Value == null) return fallback;
        if (q.Value is double) return (float)q.Number();
        float value;
        Particle p = c.Particle;
        switch (q.S("m_nType", "PF_TYPE_LITERAL")) {
            case "PF_TYPE_LITERAL": return q.F("m_flLiteralValue");
            case "PF_TYPE_RANDOM_UNIFORM": case "PF_TYPE_RANDOM_BIASED": {
                // Draw pins t per particle or per collection unless the random mode varies. For
                // example, with min 2, max 6 and t = .25, the result is 3, and a sign flip can
                // make it -3. The max defaults to 1 when absent.
                float t = c.Draw(q);
                if (q.S("m_nType") == "PF_TYPE_RANDOM_BIASED") t = Bias(t, q.F("m_flBiasParameter"), q.S("m_nBiasType", "PF_BIAS_TYPE_STANDARD"));
                return (q.F("m_flRandomMin") + (q.F("m_flRandomMax", 1) - q.F("m_flRandomMin")) * t) * (q.B("m_bHasRandomSignFlip") ? c.Sign(q) : 1);
            }
            case "PF_TYPE_COLLECTION_AGE": value = c.Age; break;
            case "PF_TYPE_PARTICLE_AGE": value = p == null ? 0 : c.Age - p.Born; break;
            // The elapsed time is divided by scalar attribute 1, and a divisor of zero or less
            // gives 0. For example, with age 3, birth 1 and S[1] = 4, the value is .5.
            case "PF_TYPE_PARTICLE_AGE_NORMALIZED": value = p == null || p.S[1] <= 0 ? 0 : (c.Age - p.Born) / p.S[1]; break;
            case "PF_TYPE_CONTROL_POINT_COMPONENT": {
                V3 v = c.CP(q.I("m_nControlPoint")); value = v[q.I("m_nVectorComponent")]; break;
            }
            case "PF_TYPE_PARTICLE_NUMBER":
                // Spawn number applies while initializing and the current index otherwise, e.g.
                // reversed with a count of 10, index 3 gives 6.
                value = p == null ? 0 : c.Initializing ? c.SpawnNumber : c.Index;
                if (q.B("m_bReverseOrder")) value = c.Count - 1 - value;
                break;
            // Unlike PARTICLE_NUMBER, this uses Index even while initializing. Max(1, …) stops
            // division by zero when Count is 1. For example, index 4 of 9 gives .5.
            case "PF_TYPE_PARTICLE_NUMBER_NORMALIZED": value = p == null ? 0 : (float)c.Index / Math.Max(1, c.Count - 1); break;
            case "PF_TYPE_PARTICLE_NOISE": {
                // Only single-octave Perlin noise, with no turbulence and no modifier, is
                // evaluated here.
                if (q.S("m_nNoiseType", "PF_NOISE_TYPE_PERLIN") != "PF_NOISE_TYPE_PERLIN" || q.S("m_nNoiseTurbulence", "PF_NOISE_TURB_NONE") != "PF_NOISE_TURB_NONE" || q.S("m_nNoiseModifier", "PF_NOISE_MODIFIER_NONE") != "PF_NOISE_MODIFIER_NONE" || q.I("m_nNoiseOctaves", 1) != 1) throw new NotSupportedException("Noise mode/octaves need an adapter");
                V3 input = (p == null ? new V3() : p.V[q.I("m_nNoiseInputVectorAttribute")]) + new V3(1, 1, 1);
                float scale = q.F("m_flNoiseScale", .1f) * .1f;
                V3 offset = V3.From(q["m_vecNoiseOffsetRate"]);
                // The sample point is the attribute shifted by (1,1,1) and scaled, plus a drift of
                // the offset rate times a tenth of the age, plus a uniform offset.
                V3 sample = input * scale + offset * (c.Age * .1f) + new V3(1, 1, 1) * q.F("m_flNoiseOffset");
                // The noise is rescaled by *.5 + .5 and clamped to [0,1] before it interpolates
                // the output range. A noise of 0 with outputs 0..1 gives .5.
                value = q.F("m_flNoiseOutputMin") + (q.F("m_flNoiseOutputMax", 1) - q.F("m_flNoiseOutputMin")) * Clamp(NativeNoise.Scalar(sample) * .5f + .5f, 0f, 1f);
                break;
            }
            // Scalar attribute index 3 is the default for both current and initial values.
            case "PF_TYPE_PARTICLE_FLOAT": value = p == null ? 0 : p.S[q.I("m_nScalarAttribute", 3)]; break;
            case "PF_TYPE_PARTICLE_INITIAL_FLOAT": value = p == null ? 0 : p.InitialS[q.I("m_nScalarAttribute", 3)]; break;
            default: throw new NotSupportedException("Float input " + q.S("m_nType"));
        }
        return Map(q, value);
    }

    public float Map(Data q, float value) {
        string map = q.S("m_nMapType", "PF_MAP_TYPE_DIRECT");
        // t is the value's position between m_flInput0 and m_flInput1, which default to 0 and 1.
        // Equal inputs give 0. Only REMAP and REMAP_BIASED use t, and DIRECT, MULT and CURVE work
        // on the raw value.
        float i0 = q.F("m_flInput0"), i1 = q.F("m_flInput1", 1), t = i1 == i0 ? 0 : (value - i0) / (i1 - i0);
        // Looped mode keeps the fractional part, so t = 1.5 becomes .5. Otherwise t is clamped.
        // With inputs 0..10, value 15 and outputs 2..4, the result is 4 when clamped and 3 when
        // looped.
        if (q.S("m_nInputMode") == "PF_INPUT_MODE_LOOPED") t -= (float)Math.Floor(t);
        else t = Clamp(t, 0, 1);
        switch (map) {
            case "PF_MAP_TYPE_DIRECT": return value;
            case "PF_MAP_TYPE_MULT": return value * q.F("m_flMultFactor", 1);
            case "PF_MAP_TYPE_REMAP": return q.F("m_flOutput0") + (q.F("m_flOutput1", 1) - q.F("m_flOutput0")) * t;
            case "PF_MAP_TYPE_REMAP_BIASED": return q.F("m_flOutput0") + (q.F("m_flOutput1", 1) - q.F("m_flOutput0")) * Bias(t, q.F("m_flBiasParameter"), q.S("m_nBiasType", "PF_BIAS_TYPE_STANDARD"));
            case "PF_MAP_TYPE_CURVE":
                // The curve is built on first use and wraps by its period when the input mode is
                // looped.
                if (!curves.TryGetValue(q, out Curve curve)) { curve = new Curve(q["m_Curve"], q.S("m_nInputMode") == "PF_INPUT_MODE_LOOPED"); curves.Add(q, curve); }
                return curve.Evaluate(value);
            default: throw new NotSupportedException("Float mapping " + map);
        }
    }

    public V3 Vector(Data q, InputContext c, V3 fallback = default(V3)) {
        if (q.Value == null) return fallback;
        // A list is taken as a literal vector.
        if (q.Value is List<Data>) return V3.From(q);
        switch (q.S("m_nType", "PVEC_TYPE_LITERAL")) {
            case "PVEC_TYPE_RANDOM_UNIFORM": case "PVEC_TYPE_RANDOM_UNIFORM_OFFSET": {
                V3 a = V3.From(q["m_vRandomMin"]), b = V3.From(q["m_vRandomMax"]), span = b - a, r;
                // A near-zero range returns the minimum and consumes no random numbers. Otherwise
                // each axis takes its own draw from c.Random, which is not pinned by Draw, so each
                // call gives a new point.
                r = span.Length <= 1e-7f ? a : new V3(a.X + (b.X - a.X) * (float)c.Random.NextDouble(),
                    a.Y + (b.Y - a.Y) * (float)c.Random.NextDouble(),
                    a.Z + (b.Z - a.Z) * (float)c.Random.NextDouble());
                // The offset variant adds a particle vector attribute, index 6 by default,
                // multiplied per axis by an optional scale.
                if (q.S("m_nType") == "PVEC_TYPE_RANDOM_UNIFORM_OFFSET" && c.Particle != null) r += V3.Mul(c.Particle.V[q.I("m_nVectorAttribute", 6)], q.Has("m_vVectorAttributeScale") ? V3.From(q["m_vVectorAttributeScale"]) : new V3(1f, 1f, 1f));
                return r;
            }
            case "PVEC_TYPE_LITERAL": return V3.From(q["m_vLiteralValue"]);
            case "PVEC_TYPE_LITERAL_COLOR": return V3.From(q["m_LiteralColor"]) / 255f;
            case "PVEC_TYPE_FLOAT_COMPONENTS": return new V3(Scalar(q["m_FloatComponentX"], c), Scalar(q["m_FloatComponentY"], c), Scalar(q["m_FloatComponentZ"], c));
            // Transform gives the control point's frame, or the context axes when none is stored,
            // placed at the control point position.
            case "PVEC_TYPE_CP_RELATIVE_DIR": return c.Transform(q.I("m_nControlPoint")).Direction(V3.From(q["m_vCPRelativeDir"]));
            case "PVEC_TYPE_CP_RELATIVE_POSITION": return c.Transform(q.I("m_nControlPoint")).Point(V3.From(q["m_vCPRelativePosition"]));
            case "PVEC_TYPE_CP_VALUE": return V3.Mul(c.CP(q.I("m_nControlPoint")), q.Has("m_vCPValueScale") ? V3.From(q["m_vCPValueScale"]) : new V3(1F, 1F, 1F));
            // The gradient is sampled at the scalar from m_FloatInterp.
            case "PVEC_TYPE_FLOAT_INTERP_GRADIENT": return Gradient(q["m_Gradient"], Scalar(q["m_FloatInterp"], c));
            case "PVEC_TYPE_PARTICLE_VECTOR": return c.Particle == null ? new V3() : V3.Mul(c.Particle.V[q.I("m_nVectorAttribute", 6)], q.Has("m_vVectorAttributeScale") ? V3.From(q["m_vVectorAttributeScale"]) : new V3(1f, 1f, 1f));
            default: throw new NotSupportedException("Vector input " + q.S("m_nType"));
        }
    }

    /// <summary>
    /// Walks the stops to the first one at or past t and blends from the stop before it. An empty
    /// list gives white. A t at or before the first stop, or past the last, gives that end color.
    /// Stops closer than 1e-5 give the earlier color. Each blended channel is truncated before
    /// /255, so black-to-white at t = .5 gives 127.5, which becomes 127/255.
    /// </summary>
    public static V3 Gradient(Data g, float t) {
        Data stops = g["m_Stops"];
        if (stops.Count == 0) return new V3(1, 1, 1);
        if (t <= stops[0].F("m_flPosition")) return V3.From(stops[0]["m_Color"]) / 255f;
        for (int i = 1; i < stops.Count; i++) if (t <= stops[i].F("m_flPosition")) {
            float a = stops[i - 1].F("m_flPosition"), b = stops[i].F("m_flPosition");
            if (b - a < 1e-5f) return V3.From(stops[i - 1]["m_Color"]) / 255f;
            V3 c = V3.Lerp(V3.From(stops[i - 1]["m_Color"]), V3.From(stops[i]["m_Color"]), (t - a) / (b - a));
            return new V3((float)Math.Truncate(c.X), (float)Math.Truncate(c.Y), (float)Math.Truncate(c.Z)) / 255f;
        }
        return V3.From(stops[stops.Count - 1]["m_Color"]) / 255f;
    }

    public static float Bias(float x, float parameter, string type) {
        if (type == "PF_BIAS_TYPE_EXPONENTIAL") {
            // A parameter of 0 or more gives an exponent of 1 - p in [0,1], and a negative one
            // maps -1..0 onto 20..1. For example, -.5 gives 10.5 and .5 gives .5. Any parameter of
            // 1 or more gives 1 for every x.
            float hard = parameter >= 0 ? 1 - Clamp(parameter, 0, 1) : 20 - Clamp(parameter + 1, 0, 1) * 19;
            if (hard <= 0) return 1;
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            return (float)Math.Pow(x, Math.Min(hard, 20));
        }
        if (type != "PF_BIAS_TYPE_STANDARD" && type != "PF_BIAS_TYPE_GAIN") throw new NotSupportedException("Bias type " + type);
        // The parameter -1..1 maps to b in 0..1. The ends force 0 or 1 for all x, and p = 0 gives
        // b = .5, where RationalBias is the identity.
        float b = Clamp((parameter + 1) * .5f, 0, 1);
        if (b <= 0) return 0;
        if (b >= 1) return 1;
        // Gain applies the bias to each half, mirrored about .5, so .5 always maps to .5.
        if (type == "PF_BIAS_TYPE_GAIN") return x < .5f ? RationalBias(x * 2, b) * .5f : 1 - RationalBias(2 - x * 2, b) * .5f;
        return RationalBias(x, b);
    }

    /// <summary>
    /// For b = .75, x = .5 gives .5 / (.5 × -2/3 + 1) = .75.
    /// </summary>
    private static float RationalBias(float x, float b) { return x / ((1 - x) * (1 / b - 2) + 1); }

    public static float Set(float value, float initial, float current, float step, string method) {
        switch (method) {
            case "PARTICLE_SET_REPLACE_VALUE": return value;
            case "PARTICLE_SET_SCALE_INITIAL_VALUE": return value * initial;
            case "PARTICLE_SET_ADD_TO_INITIAL_VALUE": return value + initial;
            case "PARTICLE_SET_SCALE_CURRENT_VALUE": return value * current;
            case "PARTICLE_SET_ADD_TO_CURRENT_VALUE": return value + current;
            // A ramp adds value × step to the current value. For example, current 2, value 3 and
            // step .5 give 3.5.
            case "PARTICLE_SET_RAMP_CURRENT_VALUE": return current + value * step;
            default: throw new NotSupportedException("Set method " + method);
        }
    }
}
}
