// Stands in for the engine's scene components (renderers, meshes, physics, audio, sprites) as plain data.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Mesh : Object
{
    public Mesh(IntPtr pointer) : base(pointer) { }
    public Mesh() { }
    /// <summary>
    /// This can be set here and is zero by default, whereas the engine reads the count from the
    /// mesh and offers no setter.
    /// </summary>
    public int blendShapeCount { get => GetField(0); set => SetField(value); }
}

public class Material : Object
{
    public Material(IntPtr pointer) : base(pointer) { }
    public Material() { }
    public void SetColor(string property, Color value) => Slot<Dictionary<string, Color>>("colors")[property] = value;
    public Color GetColor(string property) => Slot<Dictionary<string, Color>>("colors").GetValueOrDefault(property);
}

public class Renderer : Component
{
    public Renderer(IntPtr pointer) : base(pointer) { }
    public bool enabled { get => GetField(true); set => SetField(value); }
    /// <summary>
    /// This gives back the stored material, which may be null, whereas the engine makes and returns
    /// an instance copy of the shared material.
    /// </summary>
    public Material? material { get => GetField<Material?>(); set => SetField(value); }
    public Il2CppReferenceArray<Material> sharedMaterials { get => GetField<Il2CppReferenceArray<Material>>() ?? new([]); set => SetField(value); }
    /// <summary>
    /// Unless set, the bounds are a unit cube at the object's position, not an extent taken from
    /// the mesh.
    /// </summary>
    public Bounds bounds { get => GetField(new Bounds(transform.position, Vector3.one)); set => SetField(value); }
}

public class MeshRenderer : Renderer { public MeshRenderer(IntPtr pointer) : base(pointer) { } }

public class SkinnedMeshRenderer : Renderer
{
    public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }
    public Mesh? sharedMesh { get => GetField<Mesh?>(); set => SetField(value); }
    public Il2CppReferenceArray<Transform> bones { get => GetField<Il2CppReferenceArray<Transform>>() ?? new([]); set => SetField(value); }
    public Transform? rootBone { get => GetField<Transform?>(); set => SetField(value); }
    public Bounds localBounds { get => GetField<Bounds>(); set => SetField(value); }
    public bool updateWhenOffscreen { get => GetField(false); set => SetField(value); }
    Dictionary<int, float> Weights => Slot<Dictionary<int, float>>("weights");
    public float GetBlendShapeWeight(int index) => Weights.TryGetValue(index, out var w) ? w : 0;
    public void SetBlendShapeWeight(int index, float value) => Weights[index] = value;
}

public class Collider : Component
{
    public Collider(IntPtr pointer) : base(pointer) { }
    public bool enabled { get => GetField(true); set => SetField(value); }
    public bool isTrigger { get => GetField(false); set => SetField(value); }
    /// <summary>
    /// The bounds are a zero-size box at the object's position, not the collider's real shape.
    /// </summary>
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
}

// A box around its object's position (rotation and scale are not applied).
public class BoxCollider : Collider
{
    public BoxCollider(IntPtr pointer) : base(pointer) { }
    public Vector3 size { get => GetField(Vector3.one); set => SetField(value); }
    public override Bounds bounds => new(transform.position, size);
}

public class Rigidbody : Component
{
    public Rigidbody(IntPtr pointer) : base(pointer) { }
    public bool isKinematic { get => GetField(false); set => SetField(value); }
}

public struct JointLimits
{
    public float min, max;
}

public class HingeJoint : Component
{
    public HingeJoint(IntPtr pointer) : base(pointer) { }
    public bool useLimits { get => GetField(false); set => SetField(value); }
    public JointLimits limits { get => GetField<JointLimits>(); set => SetField(value); }
}

public class AudioClip : Object
{
    public AudioClip(IntPtr pointer) : base(pointer) { }
    public AudioClip() { }
}

// Sound is not played; the source only holds its clip.
public class AudioSource : Behaviour
{
    public AudioSource(IntPtr pointer) : base(pointer) { }
    public AudioClip? clip { get => GetField<AudioClip?>(); set => SetField(value); }
    public void Play() { }
}

public class Sprite : Object
{
    public Sprite(IntPtr pointer) : base(pointer) { }
    public Sprite() { }
}

public struct RaycastHit
{
    public Collider? collider;
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

// The stand-in world has no physics shapes: rays hit nothing.
public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) { hit = default; return false; }
}

public class YieldInstruction : Il2CppSystem.Object
{
    public YieldInstruction(IntPtr pointer) : base(pointer) { }
    public YieldInstruction() { }
}

// A scene load that waits for allowSceneActivation: it reaches progress 0.9, then loads at the next frame start.
public class AsyncOperation : YieldInstruction
{
    public AsyncOperation(IntPtr pointer) : base(pointer) { }
    public AsyncOperation() { }
    public bool allowSceneActivation { get => GetField(true); set => SetField(value); }
    public float progress { get => GetField(0f); internal set => SetField(value); }
}

public sealed class Coroutine : YieldInstruction
{
    public Coroutine(IntPtr pointer) : base(pointer) { }
    internal Coroutine(MonoBehaviour owner, Il2CppSystem.Collections.IEnumerator body) { Owner = owner; Body = body; }
    internal MonoBehaviour Owner { get => GetField<MonoBehaviour>()!; init => SetField(value); }
    internal Il2CppSystem.Collections.IEnumerator Body { get => GetField<Il2CppSystem.Collections.IEnumerator>()!; init => SetField(value); }
}
