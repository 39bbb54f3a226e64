// Stand-in for the engine's UI graphics: a RawImage keeps what it would draw.
namespace UnityEngine.UI {
public class Graphic : MonoBehaviour {
    public Color color { get; set; } = Color.white;
    public Material material { get; set; }
    public bool raycastTarget { get; set; } = true;
}

public class RawImage : Graphic {
    public Texture texture { get; set; }
    public Rect uvRect { get; set; }
}
}
