// Stand-in for UnityEngine's rendering types: Camera, Renderer, Material, Shader, LineRenderer,
// Light, Canvas and GUI. Nothing is drawn; GUI.Box prints the HUD text when it changes.
namespace UnityEngine;

public enum PrimitiveType { Cube }
public class Camera : Behaviour {
    /// <summary>The first enabled camera in an active object.</summary>
    public static Camera? main => Object.Live.OfType<Camera>().FirstOrDefault(camera => camera.isActiveAndEnabled);
}
public class Mesh : Object { }
public class MeshFilter : Component { public Mesh? sharedMesh; }
public class Renderer : Component {
    public bool enabled = true;
    public Material? sharedMaterial;
    public void SetPropertyBlock(MaterialPropertyBlock block) { }
}
public class MeshRenderer : Renderer { }
public class LineRenderer : Renderer {
    Vector3[] points = Array.Empty<Vector3>();
    public bool useWorldSpace; public float startWidth, endWidth;
    public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
    public void SetPosition(int index, Vector3 point) => points[index] = point;
}
public class Shader : Object {
    /// <summary>
    /// Always returns a new shader and never null, unlike Unity, which returns null for an unknown
    /// name.
    /// </summary>
    public static Shader? Find(string name) => new() { name = name };
}
public class Material : Object {
    readonly Dictionary<string, Color> colors = new();
    public Material(Shader shader) { }
    public Material(Material source) { colors = new(source.colors); }
    public Color color { get => colors.GetValueOrDefault("_Color"); set => colors["_Color"] = value; }
    public bool HasProperty(string property) => property is "_Color" or "_BaseColor";
    public void SetColor(string property, Color value) => colors[property] = value;
}
public class MaterialPropertyBlock { public void SetColor(string property, Color value) { } }
public class Light : Behaviour { }
public class Canvas : Behaviour { }
public class Sprite : Object { }

public static class GUI {
    static string shown = "";
    public static void Box(Rect position, string text) {
        if (text.Length == 0 || text == shown) return;
        shown = text; EngineLoop.Print("HUD: " + text.Replace("\n", " | "));
    }
}
