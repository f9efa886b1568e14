// Stands in for the engine's events (UnityEngine.Events): persistent calls as scene data, runtime listeners, Invoke.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events;

public delegate void UnityAction();

public enum PersistentListenerMode { EventDefined, Void, Object, Int, Float, String, Bool }
public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

public class ArgumentCache : Il2CppSystem.Object
{
    public ArgumentCache(IntPtr pointer) : base(pointer) { }
    public ArgumentCache() { }
    public Object? unityObjectArgument { get => GetField<Object?>(); set => SetField(value); }
    public int intArgument { get => GetField<int>(); set => SetField(value); }
    public float floatArgument { get => GetField<float>(); set => SetField(value); }
    public string stringArgument { get => GetField(""); set => SetField(value); }
    public bool boolArgument { get => GetField<bool>(); set => SetField(value); }
}

public class PersistentCall : Il2CppSystem.Object
{
    public PersistentCall(IntPtr pointer) : base(pointer) { }
    public PersistentCall() { }
    public Object? target { get => GetField<Object?>(); set => SetField(value); }
    public string methodName { get => GetField(""); set => SetField(value); }
    public PersistentListenerMode mode { get => GetField(PersistentListenerMode.Void); set => SetField(value); }
    public UnityEventCallState callState { get => GetField(UnityEventCallState.RuntimeOnly); set => SetField(value); }
    public ArgumentCache arguments { get => GetField<ArgumentCache>() ?? (arguments = new()); set => SetField(value); }

    internal object?[]? Arguments(ParameterInfo[] ps) => ps.Length == 0 ? [] : ps.Length > 1 ? null : mode switch
    {
        PersistentListenerMode.Bool => [arguments.boolArgument],
        PersistentListenerMode.Int => [arguments.intArgument],
        PersistentListenerMode.Float => [arguments.floatArgument],
        PersistentListenerMode.String => [arguments.stringArgument],
        PersistentListenerMode.Object => [arguments.unityObjectArgument],
        _ => null,
    };
}

public class PersistentCallGroup : Il2CppSystem.Object
{
    public PersistentCallGroup(IntPtr pointer) : base(pointer) { }
    public PersistentCallGroup() { }
    public Il2CppSystem.Collections.Generic.List<PersistentCall> m_Calls { get => GetField<Il2CppSystem.Collections.Generic.List<PersistentCall>>() ?? (m_Calls = new()); set => SetField(value); }
    public int Count => m_Calls.Count;
    public PersistentCall? GetListener(int index) => index >= 0 && index < m_Calls.Count ? m_Calls[index] : null;
}

public class BaseInvokableCall : Il2CppSystem.Object
{
    public BaseInvokableCall(IntPtr pointer) : base(pointer) { }
    internal BaseInvokableCall(Delegate call) { Call = call; }
    internal Delegate? Call { get => GetField<Delegate?>(); init => SetField(value); }
}

public class InvokableCallList : Il2CppSystem.Object
{
    public InvokableCallList(IntPtr pointer) : base(pointer) { }
    public InvokableCallList() { }
    public Il2CppSystem.Collections.Generic.List<BaseInvokableCall> m_RuntimeCalls { get => GetField<Il2CppSystem.Collections.Generic.List<BaseInvokableCall>>() ?? (m_RuntimeCalls = new()); set => SetField(value); }
}

public abstract class UnityEventBase : Il2CppSystem.Object
{
    protected UnityEventBase(IntPtr pointer) : base(pointer) { }
    protected UnityEventBase() { }
    public PersistentCallGroup m_PersistentCalls { get => GetField<PersistentCallGroup>() ?? (m_PersistentCalls = new()); set => SetField(value); }
    public InvokableCallList m_Calls { get => GetField<InvokableCallList>() ?? (m_Calls = new()); set => SetField(value); }

    public int GetPersistentEventCount() => m_PersistentCalls.Count;
    public Object? GetPersistentTarget(int index) => m_PersistentCalls.GetListener(index)?.target;
    public string GetPersistentMethodName(int index) => m_PersistentCalls.GetListener(index)?.methodName ?? "";
    public UnityEventCallState GetPersistentListenerState(int index) => m_PersistentCalls.GetListener(index)?.callState ?? UnityEventCallState.Off;

    // Persistent calls go to the target's method by name; a missing target or method is skipped, as the engine does.
    protected void InvokeAll(object?[] args)
    {
        foreach (var call in m_PersistentCalls.m_Calls.ToArray())
        {
            if (call.callState == UnityEventCallState.Off || call.target is not { } target || !target) continue;
            var instance = target.Primary;
            // The method is picked by name and parameter count alone, preferring the count the
            // mode implies, whereas Unity also requires the parameter type to match the persistent
            // call's mode.
            var method = instance.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == call.methodName && m.GetParameters().Length <= 1)
                .OrderBy(m => m.GetParameters().Length == (call.mode == PersistentListenerMode.Void ? 0 : 1) ? 0 : 1).FirstOrDefault();
            if (method == null) continue;
            var ps = method.GetParameters();
            var a = call.mode == PersistentListenerMode.EventDefined ? (ps.Length == args.Length ? args : null) : call.Arguments(ps);
            if (a == null) continue;
            try { method.Invoke(instance, a); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        foreach (var call in m_Calls.m_RuntimeCalls.ToArray())
        {
            try { call.Call?.DynamicInvoke(args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    protected void Add(Delegate d) => m_Calls.m_RuntimeCalls.Add(new BaseInvokableCall(d));
    protected void Remove(Delegate d) { foreach (var c in m_Calls.m_RuntimeCalls.ToArray()) if (Equals(c.Call, d)) m_Calls.m_RuntimeCalls.Remove(c); }
}

public class UnityEvent : UnityEventBase
{
    public UnityEvent(IntPtr pointer) : base(pointer) { }
    public UnityEvent() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddListener(UnityAction call) => Add(call);
    [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveListener(UnityAction call) => Remove(call);
    [MethodImpl(MethodImplOptions.NoInlining)] public void Invoke() => InvokeAll([]);
}

