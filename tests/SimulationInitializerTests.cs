// Spawn initializers of the native particle port (issue 9): skinned normal launch, count remap bias,
// inverted velocity noise, quaternion rotations, yaw flip, snapshot increment and restart.
using System;
using System.Linq;
using Wish.Quarezo.Native;
using Xunit;

public class SimulationInitializerTests
{
    static Data Map(params object[] kv) => World.Map(kv);

    static Simulation Burst(int count, params object[] initializers)
    {
        var sim = new Simulation("test", Map("m_Emitters", new object[] { Map("_class", "C_OP_InstantaneousEmitter", "m_nParticlesToEmit", count) }, "m_Initializers", initializers));
        sim.Context.SkinPoint = _ => default;
        sim.Context.Snapshots[0] = Map("points", Enumerable.Range(0, 5).Select(i => (object)Map("position", new object[] { i, 0, 0 }, "normal", new object[] { 0, 0, 1 })).ToArray());
        sim.Context.Snapshots[1] = sim.Context.Snapshots[0];
        sim.Step(0.05f, new V3());
        return sim;
    }

    [Fact]
    public void InitializersSetTheCorrectedSpawnValues()
    {
        // A rigid skinned snapshot with a normal launches out along it.
        Particle skinned = Burst(1, Map("_class", "C_INIT_InitSkinnedPositionFromCPSnapshot", "m_bRigid", true, "m_bSetNormal", true, "m_flMinNormalVelocity", 10, "m_flMaxNormalVelocity", 10, "m_bIgnoreDt", true)).Particles[0];
        Assert.Equal(10f, (skinned.V[0] - skinned.V[2]).Z, 4);

        // Bias reshapes the count ratio before it maps: ratio 0.5, bias 0.25 of 0..10 is 2.5.
        Assert.Equal(2.5f, Burst(2, Map("_class", "C_INIT_RemapParticleCountToScalar", "m_nInputMax", 2, "m_flOutputMax", 10, "m_flRemapBias", 0.25)).Particles[1].S[3], 4);

        // An inverted absolute noise axis is 1 - signal, inside the 0..10 output.
        Particle noisy = Burst(1, Map("_class", "C_INIT_InitialVelocityNoise", "m_vecAbsVal", new object[] { 1, 1, 1 }, "m_vecAbsValInv", new object[] { 1, 0, 0 }, "m_vecOutputMax", new object[] { 10, 10, 10 }, "m_bIgnoreDt", true)).Particles[0];
        Assert.Equal(1.1847f, (noisy.V[0] - noisy.V[2]).X, 4);

        // The quaternion path reads the rotation as pitch, yaw, roll like the plain path.
        float[] Rotations(bool quat)
        {
            Particle p = Burst(1, Map("_class", "C_INIT_RemapTransformOrientationToRotations", "m_vecRotation", new object[] { 30, 0, 0 }, "m_bUseQuat", quat)).Particles[0];
            return new[] { p.S[20], p.S[12], p.S[4] };
        }
        Assert.Equal(Rotations(false), Rotations(true), (a, b) => Math.Abs(a - b) < 1e-4f);
        Assert.Equal((float)(Math.PI / 6), Rotations(true)[0], 4);

        // A yaw flip folds into one turn first: 200° flips to 20°.
        Particle flipped = Burst(1, Map("_class", "C_INIT_InitFloat", "m_nOutputField", 12, "m_InputValue", 200), Map("_class", "C_INIT_RandomYawFlip", "m_flPercent", 1)).Particles[0];
        Assert.Equal(20.0, flipped.S[12] * 180 / Math.PI % 360, 3);

        // Snapshot positions advance by the increment, and a restart reads from row 0 again.
        Simulation rows = Burst(3, Map("_class", "C_INIT_InitFromCPSnapshot", "m_nSnapShotIncrement", 2, "m_nLocalSpaceCP", -1));
        Assert.Equal(new[] { 0f, 2f, 4f }, rows.Particles.Select(p => p.V[0].X));
        rows.Restart();
        rows.Step(0.05f, new V3());
        Assert.Equal(new[] { 0f, 2f, 4f }, rows.Particles.Select(p => p.V[0].X));
    }
}
