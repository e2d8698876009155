/*
 * Holds the model's animation and muzzle lookup for its body. Start decides once whether
 * QuarezoMotionPlayer handles playback. Skill states call Play with a duration that blocks idle,
 * run and air animation until it ends; on the Animator path, Update then picks those from the
 * body's motion, and does nothing during reanimation.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace Wish.Quarezo
{
    // Drives the model's animation through QuarezoMotionPlayer when motion data is ready,
    // and through the model's Animator otherwise.
    public sealed class QuarezoVisual : MonoBehaviour
    {
        private Animator animator;
        [SerializeField] private CharacterBody body;
        private string playing;
        private float overrideUntil;
        private QuarezoMotionPlayer motion;
        private Transform muzzle;
        /// <summary>
        /// Finds the child named "muzzle_fx", including inactive ones, and caches it; while none is
        /// found, each access searches again.
        /// </summary>
        public Transform Muzzle
        {
            get
            {
                if (!muzzle)
                    muzzle = GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(t => t.name == "muzzle_fx");
                return muzzle;
            }
        }
        public string Status => motion ? motion.Status : "playback not initialized";

        /// <summary>
        /// May be called before Start, so the body is stored here and passed to the motion player
        /// when Start creates it; an existing player is updated directly.
        /// </summary>
        public void Bind(CharacterBody owner)
        {
            body = owner;
            if (motion) motion.SetOwner(owner);
        }

        private void Start()
        {
            animator = GetComponent<Animator>();
            if (!body) body = GetComponentInParent<CharacterBody>();
            if (animator)
            {
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            if (QuarezoMotionLibrary.Ready)
            {
                motion = gameObject.AddComponent<QuarezoMotionPlayer>();
                motion.Initialize(transform, body, animator);
            }
            // Starts on the idle animation with no hold time, so Update may replace it at once.
            Play("weapon_stand_idle", 0f);
        }

        /// <summary>
        /// On the Animator path, a state missing from layer 0 under both its plain and "Base
        /// Layer." names is ignored. Otherwise it cross-fades over 0.08 seconds and blocks Update
        /// until duration has passed.
        /// </summary>
        public void Play(string state, float duration)
        {
            if (motion)
            {
                motion.Play(state, duration);
                return;
            }
            if (!animator) animator = GetComponent<Animator>();
            if (!animator) return;
            int hash = Animator.StringToHash(state);
            // Fall back to the layer-qualified name and skip states the controller does not have.
            if (!animator.HasState(0, hash)) hash = Animator.StringToHash("Base Layer." + state);
            if (!animator.HasState(0, hash)) return;
            animator.CrossFadeInFixedTime(hash, 0.08f, 0);
            playing = state;
            overrideUntil = Time.time + duration;
        }

        private void Update()
        {
            if (motion || !animator || Time.time < overrideUntil) return;
            if (body && body.HasBuff(QuarezoPlugin.Reanimating)) return;
            string state = "weapon_stand_idle";
            if (body && body.characterMotor)
            {
                // Being airborne takes precedence over running. The run threshold on squared
                // speed, 0.5, is a speed of about 0.71.
                if (!body.characterMotor.isGrounded) state = "in_air_loop_apex";
                else if (body.characterMotor.velocity.sqrMagnitude > 0.5f) state = "weapon_run_n";
            }
            // Play is called only on a change of state, so the cross-fade is not restarted every
            // frame.
            if (state != playing) Play(state, 0f);
        }
    }
}
