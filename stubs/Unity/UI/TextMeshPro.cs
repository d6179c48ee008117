// Stand-in for TextMeshPro: text components and font assets (text is kept, not drawn), since the engine cannot run here.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font;

        public float alpha { get => color.a; set => color.a = value; }

        // Text objects live on a RectTransform; one is added in place of a plain Transform when missing.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
