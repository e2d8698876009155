using System.Collections.Generic;
namespace Wish.Quarezo.Native {
/// <summary>
/// Graph resources whose look another layer of this mod draws instead: QuarezoHybridEffects
/// draws the body mist and arcs of the aura and the reanimation, so these child systems are
/// simulated but never drawn.
/// </summary>
public static class NativeEffectLayers {
    private static readonly HashSet<string> replaced=new HashSet<string>{
        "particles/abilities/frank/frank_painaura_aura_mist.vpcf","particles/abilities/frank/frank_painaura_aura_arcs.vpcf",
        "particles/abilities/frank/frank_revive_death_mist.vpcf","particles/abilities/frank/frank_revive_death_arcs.vpcf"};
    public static bool Replaced(string resource)=>resource!=null && replaced.Contains(resource);
} }
