// Mends in the particle port: repeated child triggers, the random active control point, the
// reversed particle number and single-key curves, run through small hand-written graphs.
using System.Linq;
using Wish.Quarezo.Native;
using Xunit;

public class NativeGraphTests
{
    static Data Map(params object[] kv) => World.Map(kv);

    [Fact]
    public void TriggersAndControlPointOperatorsFollowTheirCounts()
    {
        // A cluster of size 2 restarts two held children, then waits out its cooldown.
        var child = Map("m_ChildRef", "child", "m_nGroupID", 1);
        var graphs = Map(
            "parent", Map("m_PreEmissionOperators", new object[] { Map("_class", "C_OP_RepeatedTriggerChildGroup", "m_nChildGroupID", 1,
                "m_flClusterSize", 2, "m_flClusterRefireTime", 0.2, "m_flClusterCooldown", 5) }, "m_Children", new object[] { child, child, child }),
            "child", Map("m_Emitters", new object[] { Map("_class", "C_OP_InstantaneousEmitter", "m_nParticlesToEmit", 1) }));
        var graph = new NativeGraph(graphs, "parent", 3);
        for (int i = 0; i < 10; i++) graph.Step(0.1f, new V3(0, 0, 0));
        Assert.Equal(2, graph.Descendants().Sum(g => g.Simulation.Particles.Count));

        // The head location range includes its maximum.
        var random = new NativeGraph(Map("r", Map("m_PreEmissionOperators", new object[] { Map("_class", "C_OP_SetControlPointPositionToRandomActiveCP",
            "m_nCP1", 1, "m_nHeadLocationMin", 3, "m_nHeadLocationMax", 3) })), "r", 3);
        random.SetControlPoint(3, NativeGraph.Facing(new V3(5, 6, 7), new V3(1, 0, 0)));
        random.Step(0.1f, new V3(0, 0, 0));
        V3 cp = random.Simulation.Context.CP(1);
        Assert.Equal((5f, 6f, 7f), (cp.X, cp.Y, cp.Z));

        // A reversed particle number counts down from Count - 1 to 0.
        var numbers = new Simulation("n", Map("m_Emitters", new object[] { Map("_class", "C_OP_InstantaneousEmitter", "m_nParticlesToEmit", 10) },
            "m_Operators", new object[] { Map("_class", "C_OP_SetFloat", "m_nOutputField", 3,
                "m_InputValue", Map("m_nType", "PF_TYPE_PARTICLE_NUMBER", "m_bReverseOrder", true)) }), 3);
        numbers.Step(0.1f, new V3(0, 0, 0));
        Assert.Equal(new[] { 9f, 8f, 7f, 6f, 5f, 4f, 3f, 2f, 1f, 0f }, numbers.Particles.Select(p => p.S[3]));

        // A curve of a single key gives that key's value, clamped to the Y domain.
        var curve = new Simulation("c", Map("m_Emitters", new object[] { Map("_class", "C_OP_InstantaneousEmitter", "m_nParticlesToEmit", 1) },
            "m_Operators", new object[] { Map("_class", "C_OP_SetFloat", "m_nOutputField", 3, "m_InputValue", Map("m_nType", "PF_TYPE_COLLECTION_AGE",
                "m_nMapType", "PF_MAP_TYPE_CURVE", "m_Curve", Map("m_vDomainMins", new object[] { 0, 0 }, "m_vDomainMaxs", new object[] { 1, 2 },
                    "m_spline", new object[] { Map("x", .5, "y", 5) }, "m_tangents", new object[] { Map() }))) }), 3);
        curve.Step(0.1f, new V3(0, 0, 0));
        Assert.Equal(2f, curve.Particles[0].S[3]);
    }
}
