/*
 * Curve turns spline keys and tangent modes into a cubic Hermite evaluator whose output is clamped
 * to a Y domain, and it can wrap its input by a period. InputContext holds the state that Inputs
 * reads during one evaluation: time, particle index and count, the current particle, control
 * points and frames, and model sampling callbacks. It also owns the seeded Random and the caches
 * that pin draws and sign flips per input. Those caches are chosen by whether Particle is set, so
 * callers should set Particle before drawing.
 */
using System;
using System.Collections.Generic;
namespace Wish.Quarezo.Native {
public sealed class Curve {
    private readonly float[] x, y, si, so;
    private readonly float lo, hi, period;
    private readonly bool loop;
    public Curve(Data d, bool looped) {
        loop = looped;
        // The Y range comes from component 1 of the domain bounds, and the loop period comes from
        // component 0 of the maximum.
        lo = (float)d["m_vDomainMins"][1].Number();
        hi = (float)d["m_vDomainMaxs"][1].Number();
        period = (float)d["m_vDomainMaxs"][0].Number();
        Data spline = d["m_spline"], tangents = d["m_tangents"];
        // Keys beyond the shorter of the spline and tangent lists are dropped.
        int n = Math.Min(spline.Count, tangents.Count);
        x = new float[n]; y = new float[n]; si = new float[n]; so = new float[n];
        // X is forced to rise by at least .0001 per key, so every span is positive. For example,
        // keys at 1 and 1 become 1 and 1.0001.
        for (int i = 0; i < n; i++) { x[i] = spline[i].F("x"); if (i > 0) x[i] = Math.Max(x[i], x[i - 1] + .0001f); y[i] = spline[i].F("y"); }
        for (int i = 0; i < n; i++) {
            float dx0 = i > 0 ? x[i] - x[i - 1] : 0f, dx1 = i < n - 1 ? x[i + 1] - x[i] : 0f;
            float dy0 = i > 0 ? y[i] - y[i - 1] : 0f, dy1 = i < n - 1 ? y[i + 1] - y[i] : 0f;
            float linear0 = dx0 > 0f ? dy0 / dx0 : 0f, linear1 = dx1 > 0f ? dy1 / dx1 : 0f;
            // The default tangent is the central difference, and the end keys use their one-sided
            // slope.
            float spline0 = i == 0 ? linear1 : i == n - 1 ? linear0 : (y[i + 1] - y[i - 1]) / (x[i + 1] - x[i - 1]);
            Data tangent = tangents[i];
            string t0 = tangent.S("m_nIncomingTangent"), t1 = tangent.S("m_nOutgoingTangent");
            si[i] = Slope(t0, linear0, spline0, spline[i].F("m_flSlopeIncoming"), dx0, dy0, true);
            // The incoming slope is computed first so that a mirrored outgoing slope can copy it.
            // A mirrored incoming slope then copies the outgoing one, and if both are mirrored,
            // both slopes are 0.
            so[i] = t1 == "CURVE_TANGENT_MIRROR" ? si[i] : Slope(t1, linear1, spline0, spline[i].F("m_flSlopeOutgoing"), dx1, dy1, false);
            if (t0 == "CURVE_TANGENT_MIRROR") si[i] = so[i];
        }
    }
    private static float Slope(string type, float linear, float spline, float free, float dx, float dy, bool incoming) {
        switch (type) {
            case "CURVE_TANGENT_LINEAR": return linear;
            case "CURVE_TANGENT_FREE": return free;
            case "CURVE_TANGENT_FLAT": case "CURVE_TANGENT_MIRROR": return 0f;
            // A fixed constant, picked by the direction and by the sign of dy, is divided by the
            // span. A zero span uses a scale of 1.
            case "CURVE_TANGENT_SINE": return (dx == 0f ? 1f : 1f / dx) * (incoming ? (dy <= 0f ? -1.60305f : -0.0413377f) : (dy <= 0f ? 0.0413377f : 1.60305f));
            default: return spline;
        }
    }
    public float Evaluate(float value) {
        // A single key is a constant curve, still clamped to the Y domain.
        if (x.Length < 2) return x.Length == 0 ? 0f : Inputs.Clamp(y[0], lo, hi);
        // Looping wraps into [0, period), so with period 2 the value 5 becomes 1 and -.5 becomes
        // 1.5.
        if (loop && period != 0f) value = (value / period - (float)Math.Floor(value / period)) * period;
        int b = 1;
        while (b < x.Length - 1 && x[b] < value) b++;
        int a = b - 1;
        float span = x[b] - x[a];
        float t = Inputs.Clamp((value - x[a]) / span, 0f, 1f);
        float t2 = t * t, t3 = t2 * t;
        // This is the Hermite basis with slopes scaled by the span. With y going 0 to 1, zero
        // slopes and t = .5, the result is .5.
        float v = (2f * t3 - 3f * t2 + 1f) * y[a] + (t3 - 2f * t2 + t) * so[a] * span
            + (-2f * t3 + 3f * t2) * y[b] + (t3 - t2) * si[b] * span;
        return Inputs.Clamp(v, lo, hi);
    }
}
public sealed class InputContext {
    public float Step = 1f / 120f, Age;
    public int Index, Count, SpawnNumber;
    public bool Initializing;
    public Particle Particle;
    public V3 Position, Forward=new V3(1,0,0), Left=new V3(0,1,0), Up=new V3(0,0,1);
    public readonly Dictionary<int, V3> ControlPoints = new Dictionary<int, V3>();
    public readonly Dictionary<int, Frame> ControlFrames=new Dictionary<int, Frame>();
    public readonly Dictionary<int, Data> Snapshots=new Dictionary<int, Data>();
    public IList<Particle> ParentParticles;
    public Func<Data, SkinResult> SkinPoint;
    public Func<string, Frame> ModelAttachment, ModelBone;
    public Data ModelHitboxes;
    public readonly Random Random;
    public readonly Dictionary<Data, float> CollectionRandom=new Dictionary<Data, float>();
    private readonly Dictionary<Data, float> collectionSigns = new Dictionary<Data, float>();
    public InputContext(int seed) { Random = new Random(seed); }
    /// <summary>
    /// An unknown control point falls back to Position.
    /// </summary>
    public V3 CP(int index) => ControlPoints.TryGetValue(index, out var v) ? v : Position;
    public float Sign(Data input) {
        var cache = Particle == null ? collectionSigns : Particle.SignRandom;
        // Only VARYING counts as varying here. Any other mode pins one sign per input in the
        // particle's cache, or in the collection's cache when there is no particle.
        bool varying = input.S("m_nRandomMode", "PF_RANDOM_MODE_CONSTANT") == "PF_RANDOM_MODE_VARYING";
        if (!varying && cache.TryGetValue(input, out var v)) return v;
        v = Random.NextDouble() < .5 ? -1 : 1;
        if (!varying) cache[input] = v;
        return v;
    }
    public V3 Direction(V3 v) => Forward * v.X + Left * v.Y + Up * v.Z;
    public Frame Transform(int cp) {
        // An unknown frame takes the context axes, and its position is always set from CP, so it
        // too falls back to Position.
        if (!ControlFrames.TryGetValue(cp, out Frame frame)) frame = new Frame { Forward = Forward, Left = Left, Up = Up };
        frame.Position = CP(cp);
        return frame;
    }
    public float Draw(Data input) {
        // Unlike Sign, every mode except CONSTANT counts as varying here.
        bool varying = input.S("m_nRandomMode", "PF_RANDOM_MODE_CONSTANT") != "PF_RANDOM_MODE_CONSTANT";
        var cache = Particle == null ? CollectionRandom : Particle.Random;
        if (!varying && cache.TryGetValue(input, out var existing)) return existing;
        float r = (float)Random.NextDouble();
        if (!varying) cache[input] = r;
        return r;
    }
} }
