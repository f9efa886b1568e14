// Stands in for the engine's rendering types (Texture, Texture2D, Camera) as plain data.
namespace UnityEngine;

public class Texture : Object
{
    public Texture(IntPtr pointer) : base(pointer) { }
    public Texture() { }
}

public class Texture2D : Texture
{
    public Texture2D(IntPtr pointer) : base(pointer) { }
    public Texture2D() { }
    static Texture2D? white;
    public static Texture2D whiteTexture => white ??= new() { name = "white" };
}

public class RenderTexture : Texture
{
    public RenderTexture(IntPtr pointer) : base(pointer) { }
    public RenderTexture() { }
}

public class Camera : Behaviour
{
    public Camera(IntPtr pointer) : base(pointer) { }
    public float fieldOfView { get => GetField(60f); set => SetField(value); }
    public float aspect { get => GetField((float)Screen.width / Screen.height); set => SetField(value); }
    public RenderTexture? targetTexture { get => GetField<RenderTexture?>(); set => SetField(value); }
    public static Camera? main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

    // Perspective projection: x, y in pixels from the bottom-left, z the depth in front of the camera.
    public Vector3 WorldToScreenPoint(Vector3 p)
    {
        var v = transform.InverseTransformPoint(p);
        if (MathF.Abs(v.z) < 1e-6f) v.z = 1e-6f;
        var f = Screen.height / 2f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        return new(Screen.width / 2f + v.x / v.z * f, Screen.height / 2f + v.y / v.z * f, v.z);
    }
}
