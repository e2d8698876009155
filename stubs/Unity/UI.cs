// Stand-in for UnityEngine's immediate-mode GUI, Screen, RectTransform and UnityEngine.UI graphics (not Unity's
// code): GUI.Box records its text for the host, the UI components only keep their settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public static List<string> Boxes = new List<string>();
        internal static void BeginFrame() => Boxes.Clear();
        public static void Box(Rect position, string text) => Boxes.Add(text);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the current screen or window
        /// resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), offsetMin, offsetMax;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public enum Type { Filled = 3 }
        public enum FillMethod { Vertical = 1 }
        public enum OriginVertical { Bottom = 0 }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public float fillAmount = 1f;
        public int fillOrigin;
        public bool preserveAspect;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }
}
