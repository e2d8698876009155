// Mends in the native renderer: rope texture V offset, projected box axes in owner space and
// screen-Z aligned cards, drawn through the stand-in's recorded calls, and sheet frame sampling.
using System.Linq;
using UnityEngine;
using Wish.Quarezo;
using Wish.Quarezo.Native;
using Xunit;
using Object = UnityEngine.Object;

public class NativeRendererTests
{
    [Fact]
    public void RopesProjectionsAndScreenZCardsDrawTheirMendedGeometry()
    {
        // Touching the host makes sure the world is set up before anything is built.
        _ = World.Host;
        object[] gradient = { World.Map("m_bReplaceTextureWithGradient", true) };
        var graphs = World.Map("fx", World.Map("m_flConstantRadius", .125,
            "m_Emitters", new object[] { World.Map("_class", "C_OP_InstantaneousEmitter", "m_nParticlesToEmit", 4) },
            "m_Renderers", new object[]
            {
                World.Map("_class", "C_OP_RenderRopes", "m_vecTexturesInput", gradient, "m_flTextureVWorldSize", 1, "m_nMaxTesselation", 1),
                World.Map("_class", "C_OP_RenderProjected", "m_vecProjectedMaterials", new object[] { World.Map("m_hMaterial", "decal") }),
                World.Map("_class", "C_OP_RenderSprites", "m_vecTexturesInput", gradient, "m_nOrientationType", "PARTICLE_ORIENTATION_SCREEN_Z_ALIGNED"),
            }));
        Data materials = NativeAssets.Materials;
        // The material table is swapped so "decal" resolves to a projected shader; the old table
        // is restored in finally.
        NativeAssets.Materials = World.Map("decal", World.Map("shader", "projected_decals.vfx"));
        var owner = new GameObject("renderer test");
        // The owner sits at x = 10 so any leak of its position into the projected axes would show.
        owner.transform.position = new Vector3(10, 0, 0);
        var camera = new GameObject("renderer test camera").AddComponent<Camera>();
        // The camera is disabled because it is only passed to Draw by hand.
        camera.enabled = false;
        var graph = new NativeGraph(graphs, "fx", 3);
        var renderer = new NativeGraphRenderer(graph, QuarezoNativeEffects.SpritecardShader, QuarezoNativeEffects.Textures, owner.transform, 1, true);
        try
        {
            graph.Step(.1f, new V3());
            var particles = graph.Simulation.Particles;
            // The four particles become rope points at x = 0, 10, 30 and 60.
            for (int i = 0; i < 4; i++) particles[i].V[0] = new V3(new[] { 0, 10, 30, 60 }[i], 0, 0);
            Graphics.Calls.Clear();
            renderer.Draw(camera);
            // Column 0 of the first recorded call with that material, which is that draw's X axis.
            Vector3 Column0(string material) => Graphics.Calls.First(c => c.material.name == material).matrix.GetColumn(0);
            // Projected box axes are directions: the owner's position stays out of them.
            Assert.Equal(new Vector3(-.25f, 0, 0), Column0("Original projected material"));
            // Screen-Z cards take forward × Z as right, the camera's own right.
            Assert.Equal(new Vector3(.125f, 0, 0), Column0("Original C_OP_RenderSprites"));
            // Marks the first particle so the next step removes it.
            particles[0].S[1] = -1;
            graph.Step(.1f, new V3());
            Graphics.Calls.Clear();
            renderer.Draw(camera);
            // When the first rope point dies, V carries on by the old first segment's length.
            Vector2[] uv = Graphics.Calls.Single(c => c.material.name == "Original C_OP_RenderRopes").mesh.uv;
            // The even UVs, one per rope point, hold V values of 10, 30 and 60 instead of
            // restarting at zero.
            Assert.Equal(new[] { 10f, 30f, 60f }, uv.Where((_, i) => i % 2 == 0).Select(v => v.y));
        }
        finally
        {
            // Cleanup runs even when an assert fails, so the swapped material table and scene
            // objects never outlive the test.
            renderer.Dispose();
            NativeAssets.Materials = materials;
            Object.DestroyImmediate(owner);
            Object.DestroyImmediate(camera.gameObject);
        }
    }

    [Fact]
    public void ALoopingSheetsZeroLengthLastFrameCatchesTimePastTheOthers()
    {
        Data first = World.Map("display_time", 1), last = World.Map("display_time", 0);
        // One sequence lasting 2 s: the first frame shows for 1 s and the last for 0 s.
        var sheet = new NativeSheet(World.Map("sequences", new object[] { World.Map("id", 0, "total_time", 2, "frames", new object[] { first, last }) }));
        SheetSample sample = sheet.Sample(0, 1.5f);
        // At 1.5 s, past the first frame's one second, the sample lands on the zero-length last
        // frame, and the next frame wraps to the first.
        Assert.Equal((last, first), (sample.Frame, sample.NextFrame));
    }
}
