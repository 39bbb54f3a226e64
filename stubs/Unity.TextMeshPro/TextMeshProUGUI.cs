// Stand-in for the engine's UI text: keeps its string, font and style for whoever reads the screen.
using UnityEngine.UI;

namespace TMPro {
public enum TextAlignmentOptions { Left, Center, Right }

public class TMP_FontAsset : UnityEngine.Object { }

public class TextMeshProUGUI : Graphic {
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36f;
    public TextAlignmentOptions alignment { get; set; }
}
}
