/*
 * Drives a looping particle graph tied to three coil sockets on the character's visual. Initialize
 * binds the shared attachment sockets, checks the three names, and builds the graph and a renderer
 * scaled by the visual's vertical world scale. LateUpdate pauses the effect while the owner has
 * the Reanimating buff and rebuilds it once the buff clears. Otherwise it feeds socket frames into
 * control points 11 to 13 before stepping at 1/120 s. BeforeCamera refreshes the sockets again and
 * draws just before the main camera culls.
 */
using System;
using RoR2;
using UnityEngine;
using Wish.Quarezo.Native;

namespace Wish.Quarezo
{
    /// <summary>
    /// Order 200 places this after the attachment component (150) and before the effect actors
    /// (300).
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class QuarezoNativeAmbient : MonoBehaviour
    {
        const float Unit = 0.0254f;
        const float Step = 0.008333334f;
        NativeGraph graph;
        NativeGraphRenderer renderer;
        QuarezoNativeAttachments attachments;
        CharacterBody body;
        /// <summary>
        /// Leftover time below one step, carried between frames.
        /// </summary>
        float accumulator;
        /// <summary>
        /// Set while suppressed. The graph still steps in that state, so already emitted particles
        /// can play out.
        /// </summary>
        bool stopped;

        /// <summary>
        /// Reuses an existing attachment component when one is present. Bind returns at once if
        /// sockets already exist, so a rebuild does not duplicate them. A missing socket throws
        /// before any graph is built.
        /// </summary>
        internal void Initialize(QuarezoVisual visual, CharacterBody owner)
        {
            body = owner;
            attachments = visual.GetComponent<QuarezoNativeAttachments>();
            if (!attachments) attachments = visual.gameObject.AddComponent<QuarezoNativeAttachments>();
            attachments.Bind(visual);
            foreach (var name in new[] { "shoulder_bolt_l_fx", "shoulder_bolt_r_fx", "forearm_bolt_l_fx" })
                if (!attachments.Find(name)) throw new InvalidOperationException("Original coil socket missing: " + name);
            graph = new NativeGraph(QuarezoNativeEffects.graphs, "particles/abilities/frank/frank_ambient.vpcf",
                UnityEngine.Random.Range(1, 100000));
            // Unit is multiplied by the absolute vertical world scale of the visual, so a model
            // scaled by 2 gets 0.0254 × 2 = 0.0508.
            renderer = new NativeGraphRenderer(graph, QuarezoNativeEffects.SpritecardShader,
                QuarezoNativeEffects.Textures, transform,
                Unit * Mathf.Abs(visual.transform.lossyScale.y), true);
        }

        void LateUpdate()
        {
            if (graph == null || renderer == null) return;
            var suppressed = body && body.HasBuff(QuarezoPlugin.Reanimating);
            // Stops the graph only once, when the buff first appears.
            if (suppressed && !stopped)
            {
                graph.Stop();
                stopped = true;
            }
            // When the buff clears, the old graph is dropped and rebuilt from scratch with a new
            // seed, reading the QuarezoVisual on this same GameObject.
            if (!suppressed && stopped)
            {
                renderer.Dispose();
                graph = null;
                renderer = null;
                Initialize(GetComponent<QuarezoVisual>(), body);
                stopped = false;
            }
            try
            {
                // Weighted sockets are refreshed here as well, so the frames below match the
                // current bone pose.
                attachments.RefreshPose();
                var names = new[] { "shoulder_bolt_l_fx", "shoulder_bolt_r_fx", "forearm_bolt_l_fx" };
                for (var i = 0; i < names.Length; i++)
                {
                    var socket = attachments.Find(names[i]);
                    // Sockets map to control points 11, 12 and 13 in array order. A missing socket
                    // throws here, unlike in BeforeCamera.
                    graph.SetControlPoint(11 + i, new Frame
                    {
                        Position = renderer.Source(socket.position),
                        Forward = renderer.SourceDirection(-socket.right).Normalized,
                        Left = renderer.SourceDirection(socket.up).Normalized,
                        Up = renderer.SourceDirection(socket.forward).Normalized
                    });
                }
                // Control point 10 gets axis-aligned axes and no position.
                graph.SetControlPoint(10, new Frame { Forward = new V3(1, 0, 0), Left = new V3(0, 1, 0), Up = new V3(0, 0, 1) });
                // Elapsed time is not clamped here, so a long frame runs every step it covers.
                accumulator += Time.deltaTime;
                while (accumulator >= Step)
                {
                    graph.Step(Step, renderer.Source(transform.position));
                    accumulator -= Step;
                }
            }
            catch (Exception exception)
            {
                // On failure the renderer is released and cleared, which also makes BeforeCamera
                // return early.
                Debug.LogError("Quarezo original coil graph failed: " + exception);
                enabled = false;
                renderer.Dispose();
                renderer = null;
            }
        }

        void OnEnable() { Camera.onPreCull += BeforeCamera; }
        void OnDisable() { Camera.onPreCull -= BeforeCamera; }

        void BeforeCamera(Camera camera)
        {
            // Needs the graph, renderer and attachments, and draws only for the main camera.
            if (graph == null || renderer == null || camera != Camera.main || !attachments) return;
            try
            {
                // Poses are resampled right before culling so the drawn attachment frames match
                // the bones after all LateUpdate work.
                attachments.RefreshPose();
                var names = new[] { "shoulder_bolt_l_fx", "shoulder_bolt_r_fx", "forearm_bolt_l_fx" };
                var points = new System.Collections.Generic.Dictionary<int, Frame>();
                for (var i = 0; i < names.Length; i++)
                {
                    var socket = attachments.Find(names[i]);
                    // Missing sockets are skipped here instead of aborting the draw.
                    if (!socket) continue;
                    var frame = new Frame
                    {
                        Position = renderer.Source(socket.position),
                        Forward = renderer.SourceDirection(-socket.right).Normalized,
                        Left = renderer.SourceDirection(socket.up).Normalized,
                        Up = renderer.SourceDirection(socket.forward).Normalized
                    };
                    points[11 + i] = frame;
                }
                // The frames go to a presentation refresh keyed by control point index, which is
                // separate from the SetControlPoint calls made while stepping.
                graph.RefreshAttachmentPresentation(points);
                renderer.Draw(camera);
            }
            catch (Exception exception)
            {
                // A failed draw only disables the component; the renderer stays until OnDestroy.
                Debug.LogError("Quarezo nail spark render binding: " + exception);
                enabled = false;
            }
        }

        void OnDestroy() { if (renderer != null) renderer.Dispose(); }
    }
}
