// Stands in for the engine's animation (Animator, controllers, clips) as plain data: layers, states and parameters.
namespace UnityEngine;

public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

public class Motion : Object
{
    public Motion(IntPtr pointer) : base(pointer) { }
    public Motion() { }
}

public class AnimationClip : Motion
{
    public AnimationClip(IntPtr pointer) : base(pointer) { }
    public AnimationClip() { }
    /// <summary>
    /// A clip lasts one second unless length is set, and length can be written here, whereas the
    /// engine's clip length is read-only and comes from the clip's keyframes.
    /// </summary>
    public float length { get => GetField(1f); set => SetField(value); }
}

public class Avatar : Object
{
    public Avatar(IntPtr pointer) : base(pointer) { }
    public Avatar() { }
}

public sealed class AnimatorControllerParameter
{
    public string name { get; set; } = "";
    public int nameHash => Animator.StringToHash(name);
    public AnimatorControllerParameterType type { get; set; }
    public float defaultFloat { get; set; }
    public int defaultInt { get; set; }
    public bool defaultBool { get; set; }
}

public class RuntimeAnimatorController : Object
{
    internal sealed record State(string Name, int ShortHash, int FullHash, float Length);
    internal sealed record Layer(string Name, List<State> States, float Weight);

    public RuntimeAnimatorController(IntPtr pointer) : base(pointer) { }
    public RuntimeAnimatorController() { }
    // Stand-in setup: a controller by name, filled with AddLayer and AddParameter.
    public RuntimeAnimatorController(string name) { this.name = name; }

    internal virtual List<Layer> Layers => Slot<List<Layer>>("layers");
    internal virtual List<AnimatorControllerParameter> Parameters => Slot<List<AnimatorControllerParameter>>("parameters");

    /// <summary>Stand-in setup: adds a layer with its states (the first is the default); each state's clip lasts length seconds.</summary>
    public void AddLayer(string layerName, float length, params string[] states) =>
        Layers.Add(new(layerName, states.Select(s => new State(s, Animator.StringToHash(s), Animator.StringToHash(layerName + "." + s), length)).ToList(), Layers.Count == 0 ? 1 : 0));
    /// <summary>Stand-in setup: adds a parameter with its default value.</summary>
    public void AddParameter(string parameterName, AnimatorControllerParameterType type, float value = 0) =>
        Parameters.Add(new() { name = parameterName, type = type, defaultFloat = value, defaultInt = (int)value, defaultBool = value != 0 });
}

public class AnimatorOverrideController : RuntimeAnimatorController
{
    public AnimatorOverrideController(IntPtr pointer) : base(pointer) { }
    public AnimatorOverrideController() { }
    public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
    public RuntimeAnimatorController? runtimeAnimatorController { get => GetField<RuntimeAnimatorController?>(); set => SetField(value); }
    internal override List<Layer> Layers => runtimeAnimatorController is { } c && c ? c.Layers : [];
    internal override List<AnimatorControllerParameter> Parameters => runtimeAnimatorController is { } c && c ? c.Parameters : [];
}

public struct AnimatorStateInfo
{
    internal int fullHash;
    internal float time;
    public int fullPathHash => fullHash;
    public float normalizedTime => time;
}

public class Animator : Behaviour
{
    sealed class Playing { public int State; public float Start, From; }
    sealed class Runtime
    {
        public RuntimeAnimatorController? Controller;
        public Playing[] Layers = [];
        public float[] Weights = [];
        public readonly Dictionary<int, float> Values = [];
    }

    public Animator(IntPtr pointer) : base(pointer) { }

    public RuntimeAnimatorController? runtimeAnimatorController { get => GetField<RuntimeAnimatorController?>(); set { SetField(value); Slot<Runtime>("runtime").Controller = null; } }
    public Avatar? avatar { get => GetField<Avatar?>(); set => SetField(value); }
    public bool applyRootMotion { get => GetField(false); set => SetField(value); }
    public bool fireEvents { get => GetField(true); set => SetField(value); }
    public float speed { get => GetField(1f); set => SetField(value); }
    public AnimatorCullingMode cullingMode { get => GetField(AnimatorCullingMode.AlwaysAnimate); set => SetField(value); }
    public bool isInitialized => Alive && runtimeAnimatorController is { } c && c && gameObject.activeInHierarchy;

    // The controller's layers and parameters, reset whenever the controller changes.
    Runtime R
    {
        get
        {
            var r = Slot<Runtime>("runtime");
            var c = runtimeAnimatorController;
            if (c is null || !c) { r.Controller = null; r.Layers = []; r.Weights = []; r.Values.Clear(); return r; }
            if (r.Controller is { } had && had.Pointer == c.Pointer) return r;
            r.Controller = c;
            r.Layers = c.Layers.Select(_ => new Playing { Start = Time.time }).ToArray();
            r.Weights = c.Layers.Select(l => l.Weight).ToArray();
            r.Values.Clear();
            foreach (var p in c.Parameters)
                r.Values[p.nameHash] = p.type switch { AnimatorControllerParameterType.Float => p.defaultFloat, AnimatorControllerParameterType.Int => p.defaultInt, _ => p.defaultBool ? 1 : 0 };
            return r;
        }
    }
    List<RuntimeAnimatorController.Layer> ControllerLayers => R.Controller?.Layers ?? [];

    public int layerCount => R.Layers.Length;
    internal IEnumerable<string> StateNames => ControllerLayers.Select((l, i) => l.Name + "." + l.States.ElementAtOrDefault(R.Layers[i].State)?.Name);
    public float GetLayerWeight(int layer) => R.Weights[layer];
    public void SetLayerWeight(int layer, float weight) => R.Weights[layer] = Mathf.Clamp01(weight);

    public int parameterCount => R.Controller?.Parameters.Count ?? 0;

    public bool HasState(int layer, int stateHash) => layer >= 0 && layer < layerCount && Find(layer, stateHash) >= 0;
    int Find(int layer, int hash) => ControllerLayers[layer].States.FindIndex(s => s.ShortHash == hash || s.FullHash == hash);

    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
    {
        var p = R.Layers[layer];
        var s = ControllerLayers[layer].States.ElementAtOrDefault(p.State);
        if (s == null) return default;
        // Elapsed time is multiplied by the current speed all at once, so a change of speed
        // rescales time already played, whereas the engine advances each frame at that frame's
        // speed. For example, 2 seconds at speed 1 on a 4-second clip, then speed set to 2, reads
        // 1.0 here rather than 0.5.
        return new() { fullHash = s.FullHash, time = p.From + (Time.time - p.Start) * speed / MathF.Max(s.Length, 1e-4f) };
    }

    public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
    public void Play(int stateNameHash, int layer, float normalizedTime)
    {
        var layers = layer >= 0 ? [layer] : Enumerable.Range(0, layerCount);
        foreach (var l in layers.Where(l => l < layerCount))
        {
            var index = Find(l, stateNameHash);
            if (index < 0) continue;
            var p = R.Layers[l];
            if (float.IsNegativeInfinity(normalizedTime) && p.State == index) return;
            p.State = index; p.Start = Time.time; p.From = float.IsNegativeInfinity(normalizedTime) ? 0 : normalizedTime;
            return;
        }
        Debug.LogWarning($"Animator.Play: state {stateNameHash} not found");
    }
    // The fade is not blended: the state starts at once.
    public void CrossFade(string stateName, float duration, int layer) => Play(stateName, layer, float.NegativeInfinity);

    float Get(int hash) => R.Values.TryGetValue(hash, out var v) ? v : 0;
    /// <summary>
    /// A hash that names no parameter is dropped silently, whereas the engine logs a warning that
    /// the parameter does not exist.
    /// </summary>
    void Set(int hash, float v) { if (R.Values.ContainsKey(hash)) R.Values[hash] = v; }
    public float GetFloat(int id) => Get(id);
    public void SetFloat(int id, float value) => Set(id, value);
    /// <summary>
    /// Integers are held as floats, so values larger in size than 16,777,216 can come back changed,
    /// unlike the engine, which stores them exactly.
    /// </summary>
    public int GetInteger(int id) => (int)Get(id);
    public void SetInteger(int id, int value) => Set(id, value);
    public bool GetBool(string name) => Get(StringToHash(name)) != 0;
    public bool GetBool(int id) => Get(id) != 0;
    public void SetBool(string name, bool value) => Set(StringToHash(name), value ? 1 : 0);
    public void SetBool(int id, bool value) => Set(id, value ? 1 : 0);

    static readonly uint[] crc = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    // The CRC-32 of the name's UTF-8 bytes, as a signed int.
    public static int StringToHash(string name)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(name)) c = crc[(c ^ b) & 0xFF] ^ (c >> 8);
        return unchecked((int)~c);
    }
}
