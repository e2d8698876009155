// Issue 9 mends in the particle operators and constraints, on hand-written definitions: constrain
// distance, distance to transform, radius interpolation and the rope's inferred rest length.
using Wish.Quarezo.Native;
using Xunit;

public class SimulationOperatorTests
{
    static readonly Data Movement = Map("_class", "C_OP_BasicMovement");

    static Data Map(params object[] kv) => World.Map(kv);
    static Data Burst(int count, double start = 0) => Map("_class", "C_OP_InstantaneousEmitter", "m_nParticlesToEmit", count, "m_flStartTime", start);

    [Fact]
    public void OperatorsAndConstraintsGiveTheMendedResults()
    {
        // Constrain distance: only the particle on the centre is nudged; its group keeps their offsets
        var constrained = new Simulation("constrain", Map("m_Emitters", new object[] { Burst(1), Burst(1, .15) }, "m_Operators", new object[] { Movement },
            "m_Constraints", new object[] { Map("_class", "C_OP_ConstrainDistance", "m_fMinDistance", 1, "m_fMaxDistance", 100, "m_bGlobalCenter", true) }));
        constrained.Step(.1f, new V3(5, 0, 3));
        constrained.Step(.1f, new V3());
        V3 kept = constrained.Particles[0].V[0];
        Assert.Equal((5f, 0f, 3f), (kept.X, kept.Y, kept.Z));
        Assert.Equal(1f, constrained.Particles[1].V[0].Length, 5);

        // Distance to transform: the ratio is linear in distance
        var offset = new object[] { 64, 0, 0 };
        var distance = new Simulation("distance", Map("m_Emitters", new object[] { Burst(1) },
            "m_Initializers", new object[] { Map("_class", "C_INIT_PositionOffset", "m_OffsetMin", offset, "m_OffsetMax", offset) },
            "m_Operators", new object[] { Map("_class", "C_OP_DistanceToTransform", "m_flInputMax", 128) }));
        distance.Step(.1f, new V3());
        Assert.Equal(.5f, distance.Particles[0].S[3], 5);

        // Interpolate radius: t is clamped before easing, so a short window's extended step ends at the end scale
        var radius = new Simulation("radius", Map("m_Emitters", new object[] { Burst(1) }, "m_Operators", new object[] {
            Map("_class", "C_OP_InterpolateRadius", "m_flStartTime", .45, "m_flEndTime", .5, "m_flStartScale", 1, "m_flEndScale", 2, "m_bEaseInAndOut", true) }));
        for (int i = 0; i < 6; i++) radius.Step(.1f, new V3());
        Assert.Equal(10f, radius.Particles[0].S[3], 5);

        // Rope: the inferred rest length is the chain length over its links
        var rope = new Simulation("rope", Map("m_Emitters", new object[] { Burst(2) },
            "m_Initializers", new object[] { Map("_class", "C_INIT_RingWave", "m_flInitialRadius", 5, "m_bEvenDistribution", true) },
            "m_Operators", new object[] { Movement }, "m_Constraints", new object[] { Map("_class", "C_OP_RopeSpringConstraint") }));
        rope.Step(.1f, new V3());
        Assert.Equal(10f, (rope.Particles[1].V[0] - rope.Particles[0].V[0]).Length, 4);
    }
}
