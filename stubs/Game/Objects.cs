// Stands in for the game's scene objects: doors, interactive objects, triggers, timed events, animation players and visibility events.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using static System.Runtime.CompilerServices.MethodImplOptions;

// A door turns about its local up axis towards the angle OpenAngle gave it.
public class ObjectDoor : MonoBehaviour
{
    const float DegreesPerSecond = 180f;
    public ObjectDoor(IntPtr pointer) : base(pointer) { }
    public Animator anim { get => GetField<Animator>(); set => SetField(value); }
    public Il2CppReferenceArray<UnityEvent> eventsAnimation { get => GetField<Il2CppReferenceArray<UnityEvent>>(); set => SetField(value); }
    public Il2CppReferenceArray<ObjectDoor> bundleDoors { get => GetField<Il2CppReferenceArray<ObjectDoor>>(); set => SetField(value); }
    public bool lockDoor { get => GetField<bool>(); set => SetField(value); }
    public bool open { get => GetField<bool>(); set => SetField(value); }
    public float angleNow { get => GetField<float>(); set => SetField(value); }
    public bool openAngle { get => GetField<bool>(); set => SetField(value); }
    public float openAngleRotate { get => GetField<float>(); set => SetField(value); }
    public Rigidbody rb { get => GetField<Rigidbody>(); set => SetField(value); }
    public HingeJoint hj { get => GetField<HingeJoint>(); set => SetField(value); }
    public void OpenAngle(float angle)
    {
        openAngleRotate = angle; openAngle = true; open = angle != 0;
    }
    [MethodImpl(NoInlining)] public void Update()
    {
        if (!openAngle) return;
        var next = Mathf.MoveTowards(angleNow, openAngleRotate, DegreesPerSecond * Time.deltaTime);
        transform.localRotation = transform.localRotation * Quaternion.Euler(0, next - angleNow, 0);
        angleNow = next;
        if (next == openAngleRotate) openAngle = false;
    }
}

// Clicking raises eventClick; the player clicks it (PlayerMove.Update).
public class ObjectInteractive : MonoBehaviour
{
    public ObjectInteractive(IntPtr pointer) : base(pointer) { }
    public bool active { get => GetField(true); set => SetField(value); }
    public GameObject objectInteractive { get => GetField<GameObject>(); set => SetField(value); }
    public bool destroyComponent { get => GetField<bool>(); set => SetField(value); }
    public bool destroyObjectInteractive { get => GetField<bool>(); set => SetField(value); }
    public bool deactiveObject { get => GetField<bool>(); set => SetField(value); }
    public UnityEvent eventClick { get => GetField<UnityEvent>() ?? (eventClick = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Click()
    {
        if (!active) return;
        eventClick.Invoke();
        if (destroyObjectInteractive && objectInteractive) Destroy(objectInteractive);
        if (deactiveObject) gameObject.SetActive(false);
        if (destroyComponent) Destroy(this);
    }
}

// Fires eventEnter when objectTarget comes inside the trigger's collider and eventExit when it leaves.
public class Trigger_Event : MonoBehaviour
{
    public Trigger_Event(IntPtr pointer) : base(pointer) { }
    public GameObject objectTarget { get => GetField<GameObject>(); set => SetField(value); }
    public bool triggerActive { get => GetField<bool>(); set => SetField(value); }
    public bool enterTime { get => GetField<bool>(); set => SetField(value); }
    public bool exitTime { get => GetField<bool>(); set => SetField(value); }
    public UnityEvent eventEnter { get => GetField<UnityEvent>() ?? (eventEnter = new()); set => SetField(value); }
    public UnityEvent eventExit { get => GetField<UnityEvent>() ?? (eventExit = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void TargetEnter()
    {
        if (triggerActive || enterTime) return;
        triggerActive = true;
        eventEnter.Invoke();
    }
    [MethodImpl(NoInlining)] public void TargetExit()
    {
        if (!triggerActive || exitTime) return;
        triggerActive = false;
        eventExit.Invoke();
    }
    [MethodImpl(NoInlining)] public void OnTriggerEnter(Collider other) { if (objectTarget && other && other.gameObject.GetInstanceID() == objectTarget.GetInstanceID()) TargetEnter(); }
    [MethodImpl(NoInlining)] public void OnTriggerExit(Collider other) { if (objectTarget && other && other.gameObject.GetInstanceID() == objectTarget.GetInstanceID()) TargetExit(); }
    // Stands in for the engine's trigger messages: the target's position against this object's collider.
    [MethodImpl(NoInlining)] public void FixedUpdate()
    {
        var zone = GetComponent<Collider>();
        if (!objectTarget || !zone || !zone.enabled) return;
        var inside = zone.bounds.Contains(objectTarget.transform.position);
        if (inside && !triggerActive) TargetEnter();
        else if (!inside && triggerActive) TargetExit();
    }
}

// Plays its clips (or its timeline) and raises eventFinish when they have run.
public class ObjectAnimationPlayer : MonoBehaviour
{
    public ObjectAnimationPlayer(IntPtr pointer) : base(pointer) { }
    public AnimationClip animationStart { get => GetField<AnimationClip>(); set => SetField(value); }
    public AnimationClip animationStop { get => GetField<AnimationClip>(); set => SetField(value); }
    public PlayableDirector playableDirector { get => GetField<PlayableDirector>(); set => SetField(value); }
    public UnityEvent eventFinish { get => GetField<UnityEvent>() ?? (eventFinish = new()); set => SetField(value); }
    float timeLeft { get => GetField(-1f); set => SetField(value); }
    [MethodImpl(NoInlining)] public void AnimationPlay()
    {
        if (playableDirector) playableDirector.Play();
        timeLeft = (animationStart ? animationStart.length : 0) + (animationStop ? animationStop.length : 0);
    }
    [MethodImpl(NoInlining)] public void Update()
    {
        if (timeLeft < 0) return;
        timeLeft -= Time.deltaTime;
        if (timeLeft < 0) eventFinish.Invoke();
    }
}

// Raises eventVisibleEnter when the main camera comes to see it and eventVisibleExit when it no longer does, once timeStartActive has run out:
// a one-time source each only once (enterUse, exitUse), a destroy-on-enter source is destroyed after its enter; timeVisible counts the time in view.
public class Mesh_VisibleEvents : MonoBehaviour
{
    public Mesh_VisibleEvents(IntPtr pointer) : base(pointer) { }
    bool visible { get => GetField<bool>(); set => SetField(value); }
    public bool oneTime { get => GetField<bool>(); set => SetField(value); }
    public bool destroyEnter { get => GetField<bool>(); set => SetField(value); }
    public bool enterUse { get => GetField<bool>(); set => SetField(value); }
    public bool exitUse { get => GetField<bool>(); set => SetField(value); }
    public float timeVisible { get => GetField<float>(); set => SetField(value); }
    public float timeStartActive { get => GetField<float>(); set => SetField(value); }
    public UnityEvent eventVisibleEnter { get => GetField<UnityEvent>() ?? (eventVisibleEnter = new()); set => SetField(value); }
    public UnityEvent eventVisibleExit { get => GetField<UnityEvent>() ?? (eventVisibleExit = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Update()
    {
        if (timeStartActive > 0) { timeStartActive = Math.Max(0, timeStartActive - Time.deltaTime); return; }
        var eye = Camera.main;
        var at = eye ? eye!.WorldToScreenPoint(transform.position) : default;
        var seen = eye && at.z > 0 && at.x >= 0 && at.x <= Screen.width && at.y >= 0 && at.y <= Screen.height;
        if (seen) timeVisible += Time.deltaTime;
        if (seen == visible) return;
        visible = seen;
        if (seen && !(oneTime && enterUse))
        {
            enterUse = oneTime; timeVisible = 0;
            eventVisibleEnter.Invoke();
            if (destroyEnter) Destroy(gameObject);
        }
        else if (!seen && !(oneTime && exitUse))
        {
            exitUse = oneTime;
            eventVisibleExit.Invoke();
        }
    }
}

public class Events_Data : MonoBehaviour
{
    public Events_Data(IntPtr pointer) : base(pointer) { }
    public Il2CppReferenceArray<UnityEvent> _event { get => GetField<Il2CppReferenceArray<UnityEvent>>(); set => SetField(value); }
}

// Plays an authored clip on the animator it is bound to.
public class Animator_FunctionsOverride : MonoBehaviour
{
    public Animator_FunctionsOverride(IntPtr pointer) : base(pointer) { }
    public Animator anim { get => GetField<Animator>(); set => SetField(value); }
    public int order { get => GetField<int>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void AnimationClipSimple(AnimationClip clip) { if (anim && clip) anim.Play(clip.name, 0, 0); }
    [MethodImpl(NoInlining)] public void AnimationClipSimpleNext(AnimationClip clip) { if (anim && clip) anim.CrossFade(clip.name, .25f, 0); }
}

// One timed step of a timeline: wait time, raise _event, then let timeAnimationClip play out.
public class TimeEvent : Il2CppSystem.Object
{
    public TimeEvent(IntPtr pointer) : base(pointer) { }
    public TimeEvent() { }
    public float time { get => GetField<float>(); set => SetField(value); }
    public AnimationClip timeAnimationClip { get => GetField<AnimationClip>(); set => SetField(value); }
    public UnityEvent _event { get => GetField<UnityEvent>() ?? (_event = new()); set => SetField(value); }
}

public class Time_EventsInt : MonoBehaviour
{
    public Time_EventsInt(IntPtr pointer) : base(pointer) { }
    public Il2CppReferenceArray<TimeEvent> events { get => GetField<Il2CppReferenceArray<TimeEvent>>(); set => SetField(value); }
}

public class Time_UpdateEvents : MonoBehaviour
{
    public Time_UpdateEvents(IntPtr pointer) : base(pointer) { }
    public Il2CppReferenceArray<TimeEvent> eventsOnTime { get => GetField<Il2CppReferenceArray<TimeEvent>>(); set => SetField(value); }
}

// Stands in for the compiler-generated coroutine classes: __1__state counts the steps taken (0 before the first),
// and Timeline walks timed steps, waiting each one's time, raising its event, then letting its clip play out.
public abstract class GameCoroutine : Il2CppSystem.Collections.IEnumerator
{
    protected GameCoroutine(IntPtr pointer) : base(pointer) { }
    protected GameCoroutine() { }
    public int __1__state { get => GetField<int>(); set => SetField(value); }
    float due { get => GetField<float>(); set => SetField(value); }
    public override Il2CppSystem.Object Current => null;
    /// <summary>
    /// Reset rewinds the timeline to its first step, with start run again on the next MoveNext. The
    /// enumerator of a C# iterator method does not do this: it throws NotSupportedException on
    /// Reset.
    /// </summary>
    public override void Reset() => __1__state = 0;
    internal static (float Wait, float Clip, UnityEvent Event)[] Steps(IEnumerable<TimeEvent> events) =>
        events?.Select(e => e is null ? (0f, 0f, null) : (Math.Max(0, e.time), e.timeAnimationClip is { } c && c ? c.length : 0, (UnityEvent)e._event)).ToArray() ?? [];
    protected bool Timeline((float Wait, float Clip, UnityEvent Event)[] steps, Action start)
    {
        if (__1__state == 0) { start?.Invoke(); due = Time.time + (steps.Length > 0 ? steps[0].Wait : 0); __1__state = 1; }
        while (__1__state > 0 && __1__state <= steps.Length)
        {
            if (Time.time < due) return true;
            var step = steps[__1__state - 1];
            step.Event?.Invoke();
            due += step.Clip + (__1__state < steps.Length ? steps[__1__state].Wait : 0);
            __1__state++;
        }
        __1__state = -1;
        return false;
    }
}

// A timeline of EventsOnTime: YieldRestart (and YieldRestartFull) run it again from the start, raising eventStart first.
public class Time_Events : MonoBehaviour
{
    public Time_Events(IntPtr pointer) : base(pointer) { }
    public Il2CppReferenceArray<TimeEvent> EventsOnTime { get => GetField<Il2CppReferenceArray<TimeEvent>>(); set => SetField(value); }
    public UnityEvent eventStart { get => GetField<UnityEvent>() ?? (eventStart = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void YieldRestart() { StopAllCoroutines(); StartCoroutine(OneYieldStart()); }
    [MethodImpl(NoInlining)] public void YieldRestartFull() => YieldRestart();
    public Il2CppSystem.Collections.IEnumerator OneYieldStart() => new _OneYieldStart_d__11(this);

    public sealed class _OneYieldStart_d__11 : GameCoroutine
    {
        public _OneYieldStart_d__11(IntPtr pointer) : base(pointer) { }
        public _OneYieldStart_d__11(Time_Events owner) => __4__this = owner;
        public Time_Events __4__this { get => GetField<Time_Events>(); set => SetField(value); }
        [MethodImpl(NoInlining)] public override bool MoveNext()
        {
            var owner = __4__this;
            return owner && Timeline(Steps(owner.EventsOnTime), () => owner.eventStart.Invoke());
        }
    }
}

// Waits time, then raises _event once.
public class Time_SimpleEvent : MonoBehaviour
{
    public Time_SimpleEvent(IntPtr pointer) : base(pointer) { }
    public float time { get => GetField<float>(); set => SetField(value); }
    public UnityEvent _event { get => GetField<UnityEvent>() ?? (_event = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void StartTime() => StartCoroutine(TimerStart());
    public Il2CppSystem.Collections.IEnumerator TimerStart() => new _TimerStart_d__4(this);

    public sealed class _TimerStart_d__4 : GameCoroutine
    {
        public _TimerStart_d__4(IntPtr pointer) : base(pointer) { }
        public _TimerStart_d__4(Time_SimpleEvent owner) => __4__this = owner;
        public Time_SimpleEvent __4__this { get => GetField<Time_SimpleEvent>(); set => SetField(value); }
        [MethodImpl(NoInlining)] public override bool MoveNext()
        {
            var owner = __4__this;
            return owner && Timeline([(Math.Max(0, owner.time), 0, owner._event)], null);
        }
    }
}
