// Stand-in for Risk of Rain 2's attacks (not the game's code): bullets cast against the world and enemy
// hurtboxes, and blasts that hit enemy bodies within a radius, both dealing damage through TakeDamage.
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering { Default, NeverHitSelf }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet }

        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float damage, force, procCoefficient = 1f, minSpread, maxSpread, maxDistance = 200f, radius;
        public bool isCrit, smartCollision;
        public string muzzleName;
        public uint bulletCount = 1;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;

        public void Fire()
        {
            for (uint i = 0; i < bulletCount; i++) FireSingle(Spread(aimVector.normalized));
        }

        // Turns the aim by a random angle between min and max spread (degrees) about a random axis across it.
        Vector3 Spread(Vector3 aim)
        {
            Vector3 across = Vector3.Cross(aim, Mathf.Abs(aim.y) < .99f ? Vector3.up : Vector3.right).normalized;
            across = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aim) * across;
            return Quaternion.AngleAxis(UnityEngine.Random.Range(minSpread, maxSpread), across) * aim;
        }

        // The bullet stops at the first hit that is not the owner's or an ally's hurtbox.
        void FireSingle(Vector3 direction)
        {
            TeamComponent ownerTeam = owner ? owner.GetComponent<TeamComponent>() : null;
            var hits = Physics.RaycastAll(new Ray(origin, direction), maxDistance, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Collide);
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
            {
                HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
                HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
                if (victim)
                {
                    TeamComponent team = victim.GetComponent<TeamComponent>();
                    if (victim.gameObject == owner || (ownerTeam && team && team.teamIndex == ownerTeam.teamIndex)) continue;
                    float falloff = falloffModel == FalloffModel.DefaultBullet ? .5f + .5f * Mathf.Clamp01((60f - hit.distance) / 35f) : 1f;
                    victim.TakeDamage(new DamageInfo
                    {
                        damage = damage * falloff, crit = isCrit, attacker = owner, inflictor = weapon, position = hit.point,
                        force = direction * force, procCoefficient = procCoefficient, damageType = DamageType.Generic
                    });
                }
                return;
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None }

        public struct Result { public int hitCount; }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;

        public Result Fire()
        {
            var result = new Result();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                HealthComponent health = body ? body.healthComponent : null;
                if (!health || !health.alive || (body.teamComponent && body.teamComponent.teamIndex == teamIndex)) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && body.gameObject == attacker) continue;
                Vector3 offset = body.corePosition - position;
                // A body counts as hit when its core position lies within the radius. The game's
                // BlastAttack tests the radius against the bodies' hurtbox colliders.
                if (offset.sqrMagnitude > radius * radius) continue;
                health.TakeDamage(new DamageInfo
                {
                    damage = baseDamage, crit = crit, attacker = attacker, inflictor = inflictor, position = body.corePosition,
                    force = offset.normalized * baseForce, procCoefficient = procCoefficient, damageType = damageType
                });
                result.hitCount++;
            }
            return result;
        }
    }
}
