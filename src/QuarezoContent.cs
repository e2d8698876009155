using System.Collections;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using R2API;

namespace Wish.Quarezo
{
    // Registers all content of this mod.
    public sealed class QuarezoContent : IContentPackProvider
    {
        // The unique identifier of the mod's content pack.
        public string identifier => "wish.deadlock.quarezo";

        // Content pack filled by this provider.
        private readonly ContentPack pack = new();

        // Use LoadStaticContentAsync to add new content types.
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // ContentPack.identifier has no public setter, so reflection writes it; the content
            // manager expects each pack to carry the provider's identifier.
            typeof(ContentPack).GetProperty("identifier")
                .SetValue(pack, identifier);

            pack.bodyPrefabs.Add(new[] { QuarezoPlugin.BodyPrefab });
            pack.survivorDefs.Add(new[] { QuarezoPlugin.Survivor });
            pack.skillDefs.Add(QuarezoPlugin.Skills.ToArray());
            pack.skillFamilies.Add(QuarezoPlugin.Families.ToArray());
            pack.buffDefs.Add(new[] {
                QuarezoPlugin.Charge,
                QuarezoPlugin.Aura,
                QuarezoPlugin.Recovery,
                QuarezoPlugin.Reanimating,
                QuarezoPlugin.ReviveCooldown });
            // Every custom EntityState type must be listed here or the state machines cannot
            // construct or network it.
            pack.entityStateTypes.Add(new[] {
                typeof(PistolState),
                typeof(PainBatteryState),
                typeof(JumpstartState),
                typeof(AuraToggleState),
                typeof(ReanimateState) });

            args.ReportProgress(1f);
            yield break;
        }

        // Use GenerateContentPackAsync to specify what the new content is.
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies the pack filled during static loading into the output the content manager
            // registers.
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }

    // Carries the reanimation cooldown through death across stages in a run.
    public sealed class QuarezoRunMemory : MonoBehaviour
    {
        /// <summary>
        /// Stored on the master, not the body, so the cooldown survives body death and respawn
        /// across stages; compared against QuarezoPlugin.Now.
        /// </summary>
        public float reviveReadyAt;
    }
}
