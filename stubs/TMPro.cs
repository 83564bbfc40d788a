// Stand-in for TextMeshPro (namespace TMPro, not the real package): text components holding the text
// and style the plug-in sets, a font asset type and the settings' default font (settable by a host).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
