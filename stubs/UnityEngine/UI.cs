// Stand-in for Unity's UI Image, scene manager and UnityAction, and for TextMeshPro's text
// component: plain holders of what src/ sets, for the host's side to read back.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string name)
        {
            sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Image : Component
    {
        public Color color = Color.white;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center }
    public enum FontStyles { Normal, Bold }

    public class TMP_Text : Component
    {
        public string text;
        public float fontSize;
        public FontStyles fontStyle;
        public Color color = Color.white;
        public TextAlignmentOptions alignment;
    }

    [RequireComponent(typeof(RectTransform))]
    public class TextMeshProUGUI : TMP_Text { }
}
