// Stand-in for UnityEngine's Transform and RectTransform: local pose, parent chain and world position.
namespace UnityEngine;

public class Transform : Component {
    internal List<Transform> children = new();
    internal Transform? Parent;
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform? parent => Parent;
    internal override void Reset() => children = new();
    Vector3 Scale => Parent ? Vector3.Scale(Parent!.Scale, localScale) : localScale;
    public Vector3 position {
        get => Parent ? Parent!.TransformPoint(localPosition) : localPosition;
        set => localPosition = Parent ? Parent!.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation {
        get => Parent ? Parent!.rotation * localRotation : localRotation;
        set => localRotation = Parent ? Quaternion.Inverse(Parent!.rotation) * value : value;
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(Scale, point);
    public Vector3 InverseTransformPoint(Vector3 point) { var local = Quaternion.Inverse(rotation) * (point - position); var scale = Scale; return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z); }
    public void SetParent(Transform? value, bool worldPositionStays = true) {
        var world = position; var was = gameObject.activeInHierarchy;
        Parent?.children.Remove(this); Parent = value; value?.children.Add(this);
        if (worldPositionStays) position = world;
        gameObject.Activated(was);
    }
    /// <summary>
    /// Matches direct children by exact name only, so a path with a slash finds nothing, unlike
    /// Unity's Find, which follows paths.
    /// </summary>
    public Transform? Find(string name) => children.FirstOrDefault(child => child.name == name);
    public bool IsChildOf(Transform other) { for (var node = this; node; node = node.Parent!) if (node == other) return true; return false; }
}
public class RectTransform : Transform { }
