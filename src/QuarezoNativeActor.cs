/*
 * Spawns a standalone particle effect on its own GameObject, feeds it control points each frame
 * and advances it at a fixed rate until it ends. Create or CreateEvent builds the graph and
 * renderer, points the model callbacks at either the character's visual or a host model sampler,
 * and seeds control points 0 to 2. Callers may then pick a configuration, move or attach points,
 * or stop the effect. Every LateUpdate refreshes the follow point, reapplies configuration
 * drivers, invokes Configure, steps the simulation in 1/120 s slices, and then stops, destroys or
 * draws the effect. One resource is drawn from Camera.onPreCull instead, after its skinned
 * presentation is refreshed.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using Wish.Quarezo.Native;

namespace Wish.Quarezo
{
    /// <summary>
    /// Runs after QuarezoNativeAttachments (150) and QuarezoNativeAmbient (200) so socket poses are
    /// already refreshed when control points are read.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class QuarezoNativeActor : MonoBehaviour
    {
        /// <summary>
        /// Dividing Unity positions by this scales them into graph units, so 1 Unity unit becomes
        /// about 39.37 wherever Source or AuraRange is used.
        /// </summary>
        const float Unit = 0.0254f;
        /// <summary>
        /// Fixed simulation step of 1/120 s. LateUpdate consumes elapsed time in these slices, so
        /// the graph advances the same way whatever the frame rate.
        /// </summary>
        const float Step = 0.008333334f;
        CharacterBody owner;
        NativeGraph graph;
        NativeGraphRenderer renderer;
        QuarezoNativeAttachments attachments;
        /// <summary>
        /// Selected control point configuration. Only UseConfiguration replaces it, and
        /// ApplyConfiguration reapplies it every frame.
        /// </summary>
        Data configuration = Data.Empty;
        /// <summary>
        /// age counts clamped seconds since the first frame, and stopAt holds the age at Stop,
        /// which the 12 s cleanup limit is measured from.
        /// </summary>
        float accumulator, age, duration, stopAt = -1f;
        bool stopped, follow, renderOnCamera;
        Vector3 origin, forward = Vector3.forward;

        /// <summary>
        /// Refuses to run unless the full effect bundle is ready. AddComponent already runs
        /// OnEnable, so the pre-cull hook is registered before Initialize. If Initialize throws,
        /// the new GameObject is destroyed, which unhooks it, and the exception still reaches the
        /// caller.
        /// </summary>
        internal static QuarezoNativeActor Create(CharacterBody body, string resource, float duration = 0f,
            bool follow = true, Vector3? position = null, Vector3? direction = null)
        {
            if (!QuarezoNativeEffects.ExtendedReady)
                throw new InvalidOperationException("The complete compiled native effect bundle is required");
            var gameObject = new GameObject("Quarezo original " + resource);
            var actor = gameObject.AddComponent<QuarezoNativeActor>();
            try
            {
                actor.Initialize(body, resource, duration, follow, position, direction);
                return actor;
            }
            catch { UnityEngine.Object.Destroy(gameObject); throw; }
        }

        void Initialize(CharacterBody body, string resource, float seconds, bool following, Vector3? position, Vector3? direction)
        {
            owner = body;
            duration = seconds;
            follow = following;
            // Explicit position and direction win. Without a body, the new GameObject's own
            // position and world forward are used.
            origin = position ?? (body ? body.footPosition : transform.position);
            forward = direction ?? (body ? body.transform.forward : Vector3.forward);
            // Short names are expanded, so "abc" becomes "particles/abilities/frank/abc.vpcf",
            // while full paths pass through unchanged.
            if (!resource.StartsWith("particles/"))
                resource = "particles/abilities/frank/" + resource + ".vpcf";
            // Only this one resource is drawn from BeforeCamera; every other resource is drawn in
            // LateUpdate.
            renderOnCamera = resource == "particles/abilities/frank/frank_shock_target_ready_buff.vpcf";
            // Random seed for the graph. Random.Range with int bounds excludes the upper bound.
            graph = new NativeGraph(QuarezoNativeEffects.graphs, resource, UnityEngine.Random.Range(1, 1073741823));
            graph.BindSnapshots(QuarezoNativeEffects.Snapshots);
            renderer = new NativeGraphRenderer(graph, QuarezoNativeEffects.SpritecardShader,
                QuarezoNativeEffects.Textures, transform, Unit, false);
            // With a Quarezo visual, skin, bone and attachment lookups go through that model. With
            // only a body, they go through a sampler of the host model. With neither, the context
            // callbacks are left unset.
            var visual = body ? body.GetComponent<QuarezoController>()?.Visual : null;
            if (visual)
            {
                attachments = visual.GetComponent<QuarezoNativeAttachments>();
                var skinner = new NativeSnapshotSkinner(visual.transform, Unit);
                graph.Simulation.Context.SkinPoint = skinner.Skin;
                graph.Simulation.Context.ModelBone = skinner.BoneFrame;
                graph.Simulation.Context.ModelHitboxes = QuarezoNativeEffects.Hitboxes;
                // Attachment names resolve first through the reanimation driver's effect anchor
                // and then through the visual's sockets. An unknown name throws rather than
                // returning a default frame.
                graph.Simulation.Context.ModelAttachment = name =>
                {
                    var socket = owner ? owner.GetComponent<QuarezoReanimationDriver>()?.EffectAnchor(name) : null;
                    if (!socket && attachments) socket = attachments.Find(name);
                    if (!socket)
                        throw new InvalidOperationException("Original model particle attachment missing: " + name);
                    return SocketFrame(socket);
                };
            }
            else if (body)
            {
                var sampler = new NativeHostModelSampler(body, Unit);
                graph.Simulation.Context.ModelBone = sampler.Bone;
                graph.Simulation.Context.ModelHitboxes = sampler.Hitboxes;
                graph.Simulation.Context.SkinPoint = sampler.Skin;
            }
            // Animated-model particles need the owner's reanimation driver at draw time. Without
            // it the throw lands in the surrounding catch of LateUpdate or BeforeCamera, and both
            // of those destroy the effect.
            renderer.AnimatedModel = (sim, particle, child) =>
            {
                var driver = owner ? owner.GetComponent<QuarezoReanimationDriver>() : null;
                if (!driver) throw new InvalidOperationException("Original floating parts driver missing");
                driver.SampleParticle(particle.S[38]);
            };
            // Control points 0 and 1 start at the spawn pose. Point 2 is a plain vector whose X is
            // the aura radius in graph units, 250 here, which AuraRange(6.35f) would reproduce
            // because 6.35 / 0.0254 = 250.
            Point(0, origin, forward);
            Point(1, origin, forward);
            Vector(2, new V3(250, 8, 0));
        }

        /// <summary>
        /// Builds an actor from an animation event record. Only the Create and Create_CFG types are
        /// accepted, m_hParticleSystem names the resource, and m_config, when non-empty, selects a
        /// configuration. No duration is passed and follow stays true, so the effect ends when its
        /// graph finishes or when the body disappears.
        /// </summary>
        internal static QuarezoNativeActor CreateEvent(CharacterBody body, Data effect)
        {
            var type = effect.S("m_type", "");
            if (type != "Create_CFG" && type != "Create")
                throw new NotSupportedException("Original particle animation event type " + type);
            var actor = Create(body, effect.S("m_hParticleSystem", ""));
            actor.UseConfiguration(effect.S("m_config", ""));
            return actor;
        }

        internal void UseConfiguration(string name)
        {
            // An empty name keeps the current configuration. Otherwise the first entry whose
            // m_name matches is used, and a name with no match throws.
            if (name.Length == 0) return;
            foreach (var config in graph.Simulation.Definition["m_controlPointConfigurations"].Items)
                if (config.S("m_name", "") == name) { configuration = config; return; }
            throw new InvalidOperationException("Original particle attachment configuration missing: " + name);
        }

        /// <summary>
        /// Runs every frame after the follow update, so a driver on control point 0 overrides the
        /// follow pose. Index 0 drivers also move origin, which is the position handed to each
        /// graph step. Only drivers on the self entity are supported.
        /// </summary>
        void ApplyConfiguration()
        {
            foreach (var driver in configuration["m_drivers"].Items)
            {
                var entity = driver.S("m_entityName", "self");
                if (entity != "self")
                    throw new NotSupportedException("Original named particle entity is not bound: " + entity);
                var index = driver.I("m_iControlPoint");
                var type = driver.S("m_iAttachType", "");
                if (type == "PATTACH_POINT_FOLLOW" || type == "PATTACH_POINT")
                {
                    // Point attachments look only in the visual's socket table, not in the
                    // driver's effect anchors, and they need a visual; without one this throws.
                    var socket = attachments ? attachments.Find(driver.S("m_attachmentName", "")) : null;
                    if (!socket) throw new InvalidOperationException("Original animation particle attachment missing: " + driver.S("m_attachmentName", ""));
                    var frame = SocketFrame(socket);
                    graph.SetControlPoint(index, frame);
                    if (index == 0) origin = socket.position;
                }
                else if (type == "PATTACH_WORLDORIGIN")
                {
                    // World origin gives an axis-aligned graph frame with no position set.
                    graph.SetControlPoint(index, new Frame { Forward = new V3(1, 0, 0), Left = new V3(0, 1, 0), Up = new V3(0, 0, 1) });
                    if (index == 0) origin = Vector3.zero;
                }
                else if (type == "PATTACH_ABSORIGIN" || type == "PATTACH_ABSORIGIN_FOLLOW")
                {
                    // When the owner is gone the driver is skipped, and the point keeps its last
                    // value.
                    if (!owner) continue;
                    Point(index, owner.footPosition, owner.transform.forward);
                    if (index == 0) origin = owner.footPosition;
                }
                else throw new NotSupportedException("Original animation particle attachment type " + type);
            }
        }

        /// <summary>
        /// Maps a socket into graph space: its position is scaled, its negative right axis becomes
        /// Forward, its up axis becomes Left and its forward axis becomes Up. For an unrotated
        /// socket this gives Forward (0,1,0), Left (0,0,1) and Up (1,0,0).
        /// </summary>
        Frame SocketFrame(Transform socket)
        {
            return new Frame
            {
                Position = Source(socket.position),
                Forward = Source(-socket.right).Normalized,
                Left = Source(socket.up).Normalized,
                Up = Source(socket.forward).Normalized
            };
        }

        /// <summary>
        /// Converts Unity's left-handed Y-up axes into a right-handed Z-up layout. Unity (x, y, z)
        /// becomes (z, -x, y) divided by Unit, so Unity forward (0,0,1) becomes (39.37, 0, 0) and
        /// Unity up becomes (0, 0, 39.37).
        /// </summary>
        static V3 Source(Vector3 value)
        {
            return new V3(value.z, -value.x, value.y) / Unit;
        }

        /// <summary>
        /// Builds an orthonormal frame from a direction, using world up as the reference. For
        /// direction (0,0,1), left = Cross(forward, up) = (-1,0,0) and up = Cross(left, forward) =
        /// (0,1,0). A direction parallel to world up gives a zero cross product, so left falls back
        /// to Vector3.left.
        /// </summary>
        internal void Point(int index, Vector3 position, Vector3 direction)
        {
            var forward = direction.normalized;
            var left = Vector3.Cross(forward, Vector3.up).normalized;
            if (left.sqrMagnitude < 1e-10f) left = Vector3.left;
            var up = Vector3.Cross(left, forward).normalized;
            graph.SetControlPoint(index, new Frame
            {
                Position = Source(position),
                Forward = Source(forward).Normalized,
                Left = Source(left).Normalized,
                Up = Source(up).Normalized
            });
        }

        /// <summary>
        /// Stores a raw graph-space value in Position with identity axes, for control points that
        /// carry parameters rather than poses. The value is not scaled by Unit.
        /// </summary>
        internal void Vector(int index, V3 value)
        {
            graph.SetControlPoint(index, new Frame
            {
                Position = value,
                Forward = new V3(1, 0, 0),
                Left = new V3(0, 1, 0),
                Up = new V3(0, 0, 1)
            });
        }

        /// <summary>
        /// Sets the point once from the socket's current pose and does not refresh it later. Index
        /// 0 also moves the step origin.
        /// </summary>
        internal void Attach(int index, Transform socket)
        {
            graph.SetControlPoint(index, SocketFrame(socket));
            if (index == 0) origin = socket.position;
        }

        /// <summary>
        /// Moves control point 0 and keeps the current forward. When the effect follows an owner,
        /// the next LateUpdate overwrites this with the owner's feet.
        /// </summary>
        internal void Position(Vector3 position)
        {
            origin = position;
            Point(0, origin, forward);
        }

        /// <summary>
        /// Takes a radius in Unity units, stores it in graph units on control point 2, and keeps
        /// the 8 set at spawn.
        /// </summary>
        internal void AuraRange(float radius)
        {
            Vector(2, new V3(radius / Unit, 8, 0));
        }

        /// <summary>
        /// Repeated calls do nothing. The graph is told to stop but keeps stepping, and LateUpdate
        /// destroys the object once the graph finishes or 12 s of age after this call.
        /// </summary>
        internal void Stop()
        {
            if (stopped) return;
            stopped = true;
            stopAt = age;
            graph.Stop();
        }

        void LateUpdate()
        {
            // Nothing runs until Initialize has built both the graph and the renderer.
            if (graph == null || renderer == null) return;
            try
            {
                // Following refreshes control point 0 before the configuration drivers and
                // Configure, so both of them can override it.
                if (follow && owner)
                {
                    origin = owner.footPosition;
                    forward = owner.transform.forward;
                    Point(0, origin, forward);
                }
                ApplyConfiguration();
                Configure?.Invoke(this);
                // Clamping to 0.25 s caps catch-up at 30 steps in one frame after a hitch.
                var elapsed = Mathf.Min(Time.deltaTime, 0.25f);
                age += elapsed;
                accumulator += elapsed;
                while (accumulator >= Step)
                {
                    graph.Step(Step, Source(origin));
                    accumulator -= Step;
                }
                // A positive duration ends the effect by age. A following effect also stops once
                // its owner is destroyed.
                if ((duration > 0 && age >= duration) || (follow && !owner)) Stop();
                // Stopped effects are removed when finished or 12 s past stopAt. Effects without a
                // duration are removed as soon as the graph finishes, even if they were never
                // stopped.
                if ((stopped && (graph.Finished || age - stopAt > 12)) || (duration <= 0 && graph.Finished))
                {
                    Destroy(gameObject);
                    return;
                }
                var camera = Camera.main;
                // The pre-cull-drawn effect is skipped here so it is not drawn twice.
                if (camera && !renderOnCamera) renderer.Draw(camera);
            }
            catch (Exception exception)
            {
                Debug.LogError("Quarezo original particle graph failed: " + exception);
                enabled = false;
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Invoked each frame after the configuration drivers and before stepping, so the spawner
        /// can override control points.
        /// </summary>
        public Action<QuarezoNativeActor> Configure;
        /// <summary>
        /// Registered per enabled instance. OnDisable removes it, and this also happens during
        /// destruction.
        /// </summary>
        void OnEnable() { Camera.onPreCull += BeforeCamera; }
        void OnDisable() { Camera.onPreCull -= BeforeCamera; }

        /// <summary>
        /// Draws the special resource just before the main camera culls. Each descendant's skinned
        /// presentation is refreshed first so the particles follow the latest pose.
        /// </summary>
        void BeforeCamera(Camera camera)
        {
            if (!renderOnCamera || graph == null || renderer == null || camera != Camera.main) return;
            try
            {
                foreach (var child in graph.Descendants())
                    child.Simulation.RefreshSkinnedPresentation();
                renderer.Draw(camera);
            }
            catch (Exception exception)
            {
                Debug.LogError("Quarezo charged wire render binding: " + exception);
                enabled = false;
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Releases renderer resources when the object is destroyed.
        /// </summary>
        void OnDestroy() { if (renderer != null) renderer.Dispose(); }
    }
}
