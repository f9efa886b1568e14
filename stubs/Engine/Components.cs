// Stands in for the engine's scene components (renderers, meshes, physics, audio, sprites) as plain data.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Mesh : Object
{
    public Mesh(IntPtr pointer) : base(pointer) { }
    public Mesh() { }
    public int blendShapeCount { get => GetField(0); set => SetField(value); }
    public Bounds bounds { get => GetField<Bounds>(); set => SetField(value); }
}

public class Material : Object
{
    public Material(IntPtr pointer) : base(pointer) { }
    public Material() { }
    public Color color { get => GetField(Color.white); set => SetField(value); }
    Dictionary<string, Color> Colors => Slot<Dictionary<string, Color>>("colors");
    public void SetColor(string property, Color value) => Colors[property] = value;
    public Color GetColor(string property) => Colors.TryGetValue(property, out var c) ? c : Color.black;
}

public class Renderer : Component
{
    public Renderer(IntPtr pointer) : base(pointer) { }
    public bool enabled { get => GetField(true); set => SetField(value); }
    public bool isVisible => enabled && gameObject.activeInHierarchy;
    public Material? sharedMaterial { get => GetField<Material?>(); set => SetField(value); }
    public Material? material { get => sharedMaterial; set => sharedMaterial = value; }
    public Il2CppReferenceArray<Material> sharedMaterials { get => GetField<Il2CppReferenceArray<Material>>() ?? new([]); set => SetField(value); }
    public Il2CppReferenceArray<Material> materials { get => sharedMaterials; set => sharedMaterials = value; }
    public Bounds bounds { get => GetField(new Bounds(transform.position, Vector3.one)); set => SetField(value); }
}

public class MeshRenderer : Renderer { public MeshRenderer(IntPtr pointer) : base(pointer) { } }

public class MeshFilter : Component
{
    public MeshFilter(IntPtr pointer) : base(pointer) { }
    public Mesh? sharedMesh { get => GetField<Mesh?>(); set => SetField(value); }
    public Mesh? mesh { get => sharedMesh; set => sharedMesh = value; }
}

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
    public Bounds bounds => new(transform.position, transform.lossyScale);
    public Rigidbody? attachedRigidbody => GetComponentInParent<Rigidbody>();
}

public class BoxCollider : Collider
{
    public BoxCollider(IntPtr pointer) : base(pointer) { }
    public Vector3 size { get => GetField(Vector3.one); set => SetField(value); }
    public Vector3 center { get => GetField(Vector3.zero); set => SetField(value); }
}

public class CapsuleCollider : Collider { public CapsuleCollider(IntPtr pointer) : base(pointer) { } }

public class Rigidbody : Component
{
    public Rigidbody(IntPtr pointer) : base(pointer) { }
    public bool isKinematic { get => GetField(false); set => SetField(value); }
    public bool useGravity { get => GetField(true); set => SetField(value); }
    public Vector3 velocity { get => GetField(Vector3.zero); set => SetField(value); }
    public Vector3 angularVelocity { get => GetField(Vector3.zero); set => SetField(value); }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public void MovePosition(Vector3 p) => transform.position = p;
    public void MoveRotation(Quaternion r) => transform.rotation = r;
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
    public float angle => transform.localEulerAngles.y is var y && y > 180 ? y - 360 : transform.localEulerAngles.y;
}

public class AudioClip : Object
{
    public AudioClip(IntPtr pointer) : base(pointer) { }
    public AudioClip() { }
    public float length { get => GetField(1f); set => SetField(value); }
}

public class AudioSource : Behaviour
{
    public AudioSource(IntPtr pointer) : base(pointer) { }
    public AudioClip? clip { get => GetField<AudioClip?>(); set => SetField(value); }
    public float volume { get => GetField(1f); set => SetField(value); }
    public float pitch { get => GetField(1f); set => SetField(value); }
    public bool loop { get => GetField(false); set => SetField(value); }
    public bool isPlaying => GetField(false, "playing");
    public void Play() => SetField(clip != null, "playing");
    public void Stop() => SetField(false, "playing");
    public void Pause() => Stop();
    public void PlayOneShot(AudioClip clip) { }
    public void PlayOneShot(AudioClip clip, float volumeScale) { }
}

public class Sprite : Object
{
    public Sprite(IntPtr pointer) : base(pointer) { }
    public Sprite() { }
}

public class Light : Behaviour
{
    public Light(IntPtr pointer) : base(pointer) { }
    public float intensity { get => GetField(1f); set => SetField(value); }
    public Color color { get => GetField(Color.white); set => SetField(value); }
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider? collider;
    public Transform? transform => collider?.transform;
}

public struct Ray(Vector3 origin, Vector3 direction)
{
    public Vector3 origin = origin, direction = direction.normalized;
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

// The stand-in world has no physics shapes: rays hit nothing.
public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) { hit = default; return false; }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) { hit = default; return false; }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) { hit = default; return false; }
    public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { hit = default; return false; }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => false;
}

public class YieldInstruction : Il2CppSystem.Object
{
    public YieldInstruction(IntPtr pointer) : base(pointer) { }
    public YieldInstruction() { }
}

public class WaitForSeconds : YieldInstruction
{
    public WaitForSeconds(IntPtr pointer) : base(pointer) { }
    public WaitForSeconds(float seconds) { Seconds = seconds; }
    internal float Seconds { get => GetField(0f); init => SetField(value); }
}

// A scene load that waits for allowSceneActivation: it reaches progress 0.9, then loads at the next frame start.
public class AsyncOperation : YieldInstruction
{
    public AsyncOperation(IntPtr pointer) : base(pointer) { }
    public AsyncOperation() { }
    public bool allowSceneActivation { get => GetField(true); set => SetField(value); }
    public float progress { get => GetField(0f); internal set => SetField(value); }
    public bool isDone { get => GetField(false); internal set => SetField(value); }
    public int priority { get => GetField(0); set => SetField(value); }
}

public sealed class Coroutine : YieldInstruction
{
    public Coroutine(IntPtr pointer) : base(pointer) { }
    internal Coroutine(MonoBehaviour owner, Il2CppSystem.Collections.IEnumerator body) { Owner = owner; Body = body; }
    internal MonoBehaviour Owner { get => GetField<MonoBehaviour>()!; init => SetField(value); }
    internal Il2CppSystem.Collections.IEnumerator Body { get => GetField<Il2CppSystem.Collections.IEnumerator>()!; init => SetField(value); }
    internal float WaitUntil { get => GetField(0f); set => SetField(value); }
}
