// Stand-in for Unity's Addressables (not Unity's code): the one game asset the mod loads by key, the game's
// soft glow particle material; other keys give null.
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        internal TObject result;
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        static Material glow;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            object asset = null;
            // Only this key is known. The stub builds the material itself on the first request and
            // caches it, where Addressables loads it from the game's catalog.
            if (key as string == "RoR2/Base/Common/VFX/matGlow1Soft.mat")
            {
                if (!glow)
                {
                    var floats = new Dictionary<string, float>
                    {
                        ["_DisableRemapOn"] = 0, ["_CloudsOn"] = 0, ["_VertexColorOn"] = 0, ["_VertexAlphaOn"] = 0, ["_SrcBlend"] = 5, ["_DstBlend"] = 1,
                        ["_ZWrite"] = 0, ["_Cull"] = 0, ["_Boost"] = 1, ["_AlphaBoost"] = 1, ["_AlphaBias"] = 0, ["_InvFade"] = 2,
                    };
                    glow = new Material(Shader.Create("Game/FX/Glow", floats, "_TintColor", "_MainTex", "_RemapTex")) { name = "matGlow1Soft" };
                }
                asset = glow;
            }
            return new AsyncOperationHandle<TObject> { result = asset is TObject typed ? typed : default };
        }
    }
}
