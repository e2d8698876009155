// Stand-in for UnityEngine's Animator (not Unity's code): it has no controller, so it has no states and only
// records the state asked for. Also UnityEngine.Networking.NetworkServer, whose `active` the host sets.
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;
        public bool applyRootMotion;
        internal int requestedState, requestedLayer;
        internal float requestedDuration;

        // No controller is ever assigned in the stand-in, so no layer holds any state.
        public bool HasState(int layerIndex, int stateID) => false;
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
            requestedState = stateHashName; requestedDuration = fixedTransitionDuration; requestedLayer = layer;
        }

        // CRC-32 (reflected polynomial 0xEDB88320) of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }
    }
}

namespace UnityEngine.Networking
{
    public class NetworkServer
    {
        public static bool active { get; set; }
    }
}
