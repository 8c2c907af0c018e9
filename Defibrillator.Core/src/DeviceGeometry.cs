/*
 * Fixed physical description of the device (scale, mass, floor offset and named axis-aligned
 * collision boxes), plus a migration that moves old balance values to current defaults.
 */
namespace Defibrillator.Core;

public readonly struct CollisionBox {
    public string Name { get; } public float X { get; } public float Y { get; } public float Z { get; } public float Width { get; } public float Height { get; } public float Depth { get; }
    internal CollisionBox(string name,float x,float y,float z,float width,float height,float depth)
    { Name=name; X=x; Y=y; Z=z; Width=width; Height=height; Depth=depth; }
}
public static class DeviceGeometry {
    public const float ModelScale=0.5f, MassKg=3f, FloorY=-0.07875f;
    /// <summary>
    /// The list is wrapped read-only, so callers cannot replace entries; the paddle and
    /// handle-mount boxes mirror each other in X.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<CollisionBox> CollisionBoxes { get; } = System.Array.AsReadOnly(new[] {
        new CollisionBox("Casing",0,0,0,0.51f,0.315f,0.24f), new CollisionBox("Left paddle",-0.30f,0,-0.025f,0.10f,0.16f,0.12f), new CollisionBox("Right paddle",0.30f,0,-0.025f,0.10f,0.16f,0.12f),
        new CollisionBox("Handle",0,0.23f,0,0.22f,0.032f,0.05f), new CollisionBox("Left handle mount",-0.11f,0.19f,0,0.025f,0.08f,0.05f), new CollisionBox("Right handle mount",0.11f,0.19f,0,0.025f,0.08f,0.05f)
    });
}
public static class BalanceMigration {
    public const int Revision=1, Price=2, BatteryCost=50;
    public static (int Price,int BatteryCost) Apply(int revision,int price,int batteryCost)
    { if(revision>=Revision) return (price,batteryCost); return (price==0?Price:price, batteryCost==25?BatteryCost:batteryCost); }
}
