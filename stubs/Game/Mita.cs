// Stands in for the game's character classes: Mita, her look and emotion scripts, the chapter controllers that drive her and the other mobs.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Playables;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class MitaPerson : MonoBehaviour
{
    public MitaPerson(IntPtr pointer) : base(pointer) { }
    public Animator animMita { get => GetField<Animator>(); set => SetField(value); }
    public NavMeshAgent nma { get => GetField<NavMeshAgent>(); set => SetField(value); }
    public Character_Look lookLife { get => GetField<Character_Look>(); set => SetField(value); }
    public bool canRotate { get => GetField(true); set => SetField(value); }
    public bool faceEmotion { get => GetField(true); set => SetField(value); }
    public int indexTextureFaceLayer { get => GetField<int>(); set => SetField(value); }
    public int indexTextureFaceLayerNow { get => GetField<int>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void AiShraplyStop() { if (nma && nma.enabled) nma.isStopped = true; }
}

public class Character_Look : MonoBehaviour
{
    public Character_Look(IntPtr pointer) : base(pointer) { }
    public bool active { get => GetField<bool>(); set => SetField(value); }
    public bool activeBlink { get => GetField<bool>(); set => SetField(value); }
}

public class MitaLifeEmotion : MonoBehaviour
{
    public MitaLifeEmotion(IntPtr pointer) : base(pointer) { }
    public MitaPerson mita { get => GetField<MitaPerson>(); set => SetField(value); }
    public bool active { get => GetField<bool>(); set => SetField(value); }
    public float levelShy { get => GetField<float>(); set => SetField(value); }
    public int indexDialogueShy { get => GetField<int>(); set => SetField(value); }
}

// A scripted Mita scene: its timeline of timePoints runs as a coroutine once played.
public class MitaEvent : MonoBehaviour
{
    public MitaEvent(IntPtr pointer) : base(pointer) { }
    public MitaPerson scrmp { get => GetField<MitaPerson>(); set => SetField(value); }
    public Il2CppSystem.Collections.Generic.List<TimeEvent> timePoints { get => GetField<Il2CppSystem.Collections.Generic.List<TimeEvent>>(); set => SetField(value); }
    public Il2CppSystem.Collections.Generic.List<UnityEvent> eventsMitaAnimation { get => GetField<Il2CppSystem.Collections.Generic.List<UnityEvent>>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Play() { StopAllCoroutines(); StartCoroutine(PlayTimeAnimation()); }
    public Il2CppSystem.Collections.IEnumerator PlayTimeAnimation() => new _PlayTimeAnimation_d__16(this);
    public Il2CppSystem.Collections.IEnumerator PlayTimeAnimationAfterEvent() => new _PlayTimeAnimationAfterEvent_d__17(this);
    public Il2CppSystem.Collections.IEnumerator PlayTimeTimer() => new _PlayTimeTimer_d__18(this);
    (float, float, UnityEvent)[] Points => GameCoroutine.Steps(timePoints?.ToArray());

    public sealed class _PlayTimeAnimation_d__16 : GameCoroutine
    {
        public _PlayTimeAnimation_d__16(IntPtr pointer) : base(pointer) { }
        public _PlayTimeAnimation_d__16(MitaEvent owner) => __4__this = owner;
        public MitaEvent __4__this { get => GetField<MitaEvent>(); set => SetField(value); }
        [MethodImpl(NoInlining)] public override bool MoveNext() => __4__this && Timeline(__4__this.Points, null);
    }
    // Raises the animation events first, then runs the timeline.
    public sealed class _PlayTimeAnimationAfterEvent_d__17 : GameCoroutine
    {
        public _PlayTimeAnimationAfterEvent_d__17(IntPtr pointer) : base(pointer) { }
        public _PlayTimeAnimationAfterEvent_d__17(MitaEvent owner) => __4__this = owner;
        public MitaEvent __4__this { get => GetField<MitaEvent>(); set => SetField(value); }
        [MethodImpl(NoInlining)] public override bool MoveNext()
        {
            var owner = __4__this;
            return owner && Timeline(owner.Points, () => { foreach (var e in owner.eventsMitaAnimation?.ToArray() ?? []) e?.Invoke(); });
        }
    }
    public sealed class _PlayTimeTimer_d__18 : GameCoroutine
    {
        public _PlayTimeTimer_d__18(IntPtr pointer) : base(pointer) { }
        public _PlayTimeTimer_d__18(MitaEvent owner) => __4__this = owner;
        public MitaEvent __4__this { get => GetField<MitaEvent>(); set => SetField(value); }
        [MethodImpl(NoInlining)] public override bool MoveNext() => __4__this && Timeline(__4__this.Points, null);
    }
}

public class MitaAIMovePoint : MonoBehaviour
{
    public MitaAIMovePoint(IntPtr pointer) : base(pointer) { }
    public MitaPerson mita { get => GetField<MitaPerson>(); set => SetField(value); }
}

public class Location5_MitaFollowPlayer : MonoBehaviour
{
    public Location5_MitaFollowPlayer(IntPtr pointer) : base(pointer) { }
    public Animator anim { get => GetField<Animator>(); set => SetField(value); }
    public Transform target { get => GetField<Transform>(); set => SetField(value); }
    public Character_Look characterLook { get => GetField<Character_Look>(); set => SetField(value); }
    // She walks after her target and stops a step away from it, playing Walk or Idle.
    [MethodImpl(NoInlining)] public void Update()
    {
        if (!target || !anim) return;
        var to = target.position - transform.position; to.y = 0;
        var walk = to.magnitude > 1.5f;
        if (walk)
        {
            transform.rotation = Quaternion.Euler(0, MathF.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0);
            transform.position += to.normalized * MathF.Min(1.5f * Time.deltaTime, to.magnitude - 1.5f);
        }
        anim.SetBool("Walk", walk);
        anim.CrossFade(walk ? "Walk" : "Idle", .2f, 0);
    }
}

public class Location5_MitaLegs : MonoBehaviour
{
    public Location5_MitaLegs(IntPtr pointer) : base(pointer) { }
    public Animator anim { get => GetField<Animator>(); set => SetField(value); }
    public NavMeshAgent nma { get => GetField<NavMeshAgent>(); set => SetField(value); }
    public Transform player { get => GetField<Transform>(); set => SetField(value); }
    public bool eventOk { get => GetField<bool>(); set => SetField(value); }
    public bool ending { get => GetField<bool>(); set => SetField(value); }
}

// Kill stops the player it catches, plays the kill and ends in PlayerLose, which darkens the player's view.
public class Location6_MitaKiller : MonoBehaviour
{
    public Location6_MitaKiller(IntPtr pointer) : base(pointer) { }
    public Transform mita { get => GetField<Transform>(); set => SetField(value); }
    public Transform player { get => GetField<Transform>(); set => SetField(value); }
    public WorldPlayer worldPlayer { get => GetField<WorldPlayer>(); set => SetField(value); }
    public PlayableDirector cutScene { get => GetField<PlayableDirector>(); set => SetField(value); }
    public ObjectAnimationPlayer animationKill { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
    public bool killNow { get => GetField<bool>(); set => SetField(value); }
    public bool playerExit { get => GetField<bool>(); set => SetField(value); }
    public float timeLose { get => GetField<float>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Kill()
    {
        killNow = true;
        if (player && player.GetComponent<PlayerMove>() is { } caught && caught) caught.dontMove = true;
        if (animationKill) animationKill.AnimationPlay();
        PlayerLose();
    }
    [MethodImpl(NoInlining)] public void PlayerLose() { if (worldPlayer) worldPlayer.CameraVignetteActive(true); }
}

// The grab: MolestStart locks the player (scrPlayer), plays its clip and raises its start event (Mita's clips and timeline);
// MolestPlayerDrop lets go and raises its stop event, whose timeline ends in MolestFinish, which gives the controls back.
public class Location8_MitaBrokeLife : MonoBehaviour
{
    public Location8_MitaBrokeLife(IntPtr pointer) : base(pointer) { }
    public MitaPerson maitaPerson { get => GetField<MitaPerson>(); set => SetField(value); }
    public PlayerMove scrPlayer { get => GetField<PlayerMove>(); set => SetField(value); }
    public Transform player { get => GetField<Transform>(); set => SetField(value); }
    public NavMeshAgent nma { get => GetField<NavMeshAgent>(); set => SetField(value); }
    public Character_Look mitaIK { get => GetField<Character_Look>(); set => SetField(value); }
    public bool canWalk { get => GetField<bool>(); set => SetField(value); }
    public bool molest { get => GetField<bool>(); set => SetField(value); }
    public bool oneTime { get => GetField<bool>(); set => SetField(value); }
    public int dialoguesIndex { get => GetField<int>(); set => SetField(value); }
    public float timeDontMolest { get => GetField<float>(); set => SetField(value); }
    public float timeMolestStart { get => GetField<float>(); set => SetField(value); }
    public UnityEvent eventMolestStart { get => GetField<UnityEvent>() ?? (eventMolestStart = new()); set => SetField(value); }
    public UnityEvent eventMolestStartOne { get => GetField<UnityEvent>() ?? (eventMolestStartOne = new()); set => SetField(value); }
    public UnityEvent eventMolestStop { get => GetField<UnityEvent>() ?? (eventMolestStop = new()); set => SetField(value); }
    public UnityEvent eventMolestStopOne { get => GetField<UnityEvent>() ?? (eventMolestStopOne = new()); set => SetField(value); }
    public ObjectAnimationPlayer animationPlayerMolest { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
    public ObjectAnimationPlayer animationPlayerMolestOneTime { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
    PlayerMove Victim => scrPlayer ? scrPlayer : FindObjectOfType<PlayerMove>();
    [MethodImpl(NoInlining)] public void MolestStart()
    {
        molest = true;
        if (Victim is { } p && p) { p.dontMove = true; p.stopMouseMove = true; }
        var clip = oneTime ? animationPlayerMolestOneTime : animationPlayerMolest;
        if (clip) clip.AnimationPlay();
        (oneTime ? eventMolestStartOne : eventMolestStart).Invoke();
    }
    [MethodImpl(NoInlining)] public void MolestOneTime() { oneTime = true; MolestStart(); }
    [MethodImpl(NoInlining)] public void MolestPlayerDrop()
    {
        molest = false;
        (oneTime ? eventMolestStopOne : eventMolestStop).Invoke();
    }
    [MethodImpl(NoInlining)] public void MolestFinish()
    {
        molest = false;
        if (Victim is { } p && p) { p.dontMove = false; p.stopMouseMove = false; }
    }
}

public class Location10_MitaInShadow : MonoBehaviour
{
    public Location10_MitaInShadow(IntPtr pointer) : base(pointer) { }
    public Animator anim { get => GetField<Animator>(); set => SetField(value); }
    public Transform playerT { get => GetField<Transform>(); set => SetField(value); }
    public bool visibleWas { get => GetField<bool>(); set => SetField(value); }
    public bool hideAnimation { get => GetField<bool>(); set => SetField(value); }
}

public class Location11_BlackMita : MonoBehaviour
{
    public Location11_BlackMita(IntPtr pointer) : base(pointer) { }
    public Animator anim { get => GetField<Animator>(); set => SetField(value); }
    public bool searching { get => GetField<bool>(); set => SetField(value); }
    public bool playSearch { get => GetField<bool>(); set => SetField(value); }
    public bool sit { get => GetField<bool>(); set => SetField(value); }
    public bool fs { get => GetField<bool>(); set => SetField(value); }
}

public class Location15_MitaKind_Follow : MonoBehaviour
{
    public Location15_MitaKind_Follow(IntPtr pointer) : base(pointer) { }
    public MitaPerson mita { get => GetField<MitaPerson>(); set => SetField(value); }
    public Transform playerT { get => GetField<Transform>(); set => SetField(value); }
    public Transform cameraPlayer { get => GetField<Transform>(); set => SetField(value); }
    public bool follow { get => GetField<bool>(); set => SetField(value); }
    public bool checkBack { get => GetField<bool>(); set => SetField(value); }
}

public class Location17_MitaWalk : MonoBehaviour
{
    public Location17_MitaWalk(IntPtr pointer) : base(pointer) { }
    public MitaPerson mita { get => GetField<MitaPerson>(); set => SetField(value); }
    public Transform playerT { get => GetField<Transform>(); set => SetField(value); }
    public Transform cameraPlayer { get => GetField<Transform>(); set => SetField(value); }
    public bool mitaCanWalk { get => GetField<bool>(); set => SetField(value); }
    public bool checkBack { get => GetField<bool>(); set => SetField(value); }
}

// Mita's appearance: once enabled, timeAppear counts down and AppearMita switches her body (mita) on and raises eventAppear.
public class Location18_Mita : MonoBehaviour
{
    public Location18_Mita(IntPtr pointer) : base(pointer) { }
    public GameObject mita { get => GetField<GameObject>(); set => SetField(value); }
    public bool exit { get => GetField<bool>(); set => SetField(value); }
    public float timeAppear { get => GetField<float>(); set => SetField(value); }
    public float timeDatamosh { get => GetField<float>(); set => SetField(value); }
    public UnityEvent eventAppear { get => GetField<UnityEvent>() ?? (eventAppear = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Update()
    {
        if (timeAppear <= 0) return;
        timeAppear -= Time.deltaTime;
        if (timeAppear <= 0) AppearMita();
    }
    [MethodImpl(NoInlining)] public void AppearMita()
    {
        if (mita) mita.SetActive(true);
        eventAppear.Invoke();
    }
}

// MitaBlockPlayer stops the player in front of her; CancelBlockPlayer lets them go.
public class Location34_Communication : MonoBehaviour
{
    public Location34_Communication(IntPtr pointer) : base(pointer) { }
    public MitaPerson mita { get => GetField<MitaPerson>(); set => SetField(value); }
    public Transform playerT { get => GetField<Transform>(); set => SetField(value); }
    public Transform cameraT { get => GetField<Transform>(); set => SetField(value); }
    public bool mitaCanWalk { get => GetField<bool>(); set => SetField(value); }
    public bool play { get => GetField<bool>(); set => SetField(value); }
    public bool interactiveNow { get => GetField<bool>(); set => SetField(value); }
    public bool mitaNeedToPoint { get => GetField<bool>(); set => SetField(value); }
    public bool mitaForwardBlock { get => GetField<bool>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void MitaBlockPlayer() => Block(true);
    [MethodImpl(NoInlining)] public void CancelBlockPlayer() => Block(false);
    void Block(bool value)
    {
        mitaForwardBlock = value;
        var player = playerT ? playerT.GetComponent<PlayerMove>() : FindObjectOfType<PlayerMove>();
        if (player) player.dontMove = value;
    }
}

public class Mob_ChibiMita : MonoBehaviour
{
    public Mob_ChibiMita(IntPtr pointer) : base(pointer) { }
    public Animator anim { get => GetField<Animator>(); set => SetField(value); }
    public NavMeshAgent nma { get => GetField<NavMeshAgent>(); set => SetField(value); }
    public Mob_ChibiMita_Animation animationScript { get => GetField<Mob_ChibiMita_Animation>(); set => SetField(value); }
    public bool walkGo { get => GetField<bool>(); set => SetField(value); }
    public bool animationPlay { get => GetField<bool>(); set => SetField(value); }
    public int typeAnimation { get => GetField<int>(); set => SetField(value); }
}

public class Mob_ChibiMita_Animation : MonoBehaviour
{
    public Mob_ChibiMita_Animation(IntPtr pointer) : base(pointer) { }
    public Mob_ChibiMita mob { get => GetField<Mob_ChibiMita>(); set => SetField(value); }
}

// The mannequin chase: these are the members the encounter guards wrap and the fields they replicate.
// Start readies it (fs); StartKillPlayer turns it to its player and plays the kill, which Update counts down.
public class Mob_Maneken : MonoBehaviour
{
    public Mob_Maneken(IntPtr pointer) : base(pointer) { }
    public Animator anim { get => GetField<Animator>(); set => SetField(value); }
    public NavMeshAgent nma { get => GetField<NavMeshAgent>(); set => SetField(value); }
    public Renderer rend { get => GetField<Renderer>(); set => SetField(value); }
    public Renderer rendVisible { get => GetField<Renderer>(); set => SetField(value); }
    public Transform playerT { get => GetField<Transform>(); set => SetField(value); }
    public Transform player { get => GetField<Transform>(); set => SetField(value); }
    public bool fs { get => GetField<bool>(); set => SetField(value); }
    public bool active { get => GetField<bool>(); set => SetField(value); }
    public bool dontKill { get => GetField<bool>(); set => SetField(value); }
    public bool playStart { get => GetField<bool>(); set => SetField(value); }
    public bool destroyed { get => GetField<bool>(); set => SetField(value); }
    public bool stop { get => GetField<bool>(); set => SetField(value); }
    public bool castPlayer { get => GetField<bool>(); set => SetField(value); }
    public bool invalidStatus { get => GetField<bool>(); set => SetField(value); }
    public float animationTimeKill { get => GetField<float>(); set => SetField(value); }
    const float KillSeconds = 3f;
    [MethodImpl(NoInlining)] public void Start() => fs = true;
    [MethodImpl(NoInlining)] public void OnEnable() { }
    [MethodImpl(NoInlining)] public void Update() { if (animationTimeKill > 0) animationTimeKill = Math.Max(0, animationTimeKill - Time.deltaTime); }
    [MethodImpl(NoInlining)] public void FixedUpdate() { }
    [MethodImpl(NoInlining)] public void Play() => active = true;
    [MethodImpl(NoInlining)] public void Activation() => active = true;
    [MethodImpl(NoInlining)] public void Stop() => stop = true;
    [MethodImpl(NoInlining)] public void ResetManeken() { active = false; stop = false; }
    [MethodImpl(NoInlining)] public void DeactivationManeken() => active = false;
    [MethodImpl(NoInlining)] public void StartKillPlayer()
    {
        var target = player ? player : playerT;
        if (target) { var to = target.position - transform.position; transform.rotation = Quaternion.Euler(0, MathF.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0); }
        destroyed = true;
        animationTimeKill = KillSeconds;
        if (anim) anim.Play("Kill", 0, 0);
    }
    [MethodImpl(NoInlining)] public void BitePlayer() { }
}

// The creepy-Mita hunt in the bedroom chapter: the members the encounter guards wrap and the fields they replicate.
// ResetHunter starts the hunt: her body (creepyMitaT) walks after playerT; within reach it stays and attacks (CreepyMitaStayAttack)
// and its attack catches that player (CreepyMitaAttack); StopHunter ends the hunt.
public class Location12 : MonoBehaviour
{
    const float Speed = 1.5f, Reach = 1.5f;
    public Location12(IntPtr pointer) : base(pointer) { }
    bool hunting { get => GetField<bool>(); set => SetField(value); }
    Animator Body => creepyMitaT ? creepyMitaT.GetComponentInChildren<Animator>(true) : null;
    public Transform creepyMitaT { get => GetField<Transform>(); set => SetField(value); }
    public MitaPerson scrMitaCreepy { get => GetField<MitaPerson>(); set => SetField(value); }
    public Transform playerT { get => GetField<Transform>(); set => SetField(value); }
    public bool inBedroom { get => GetField<bool>(); set => SetField(value); }
    public int questCount { get => GetField<int>(); set => SetField(value); }
    public bool moveShaderNotTexture { get => GetField<bool>(); set => SetField(value); }
    public int glitchIntTimeTp { get => GetField<int>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Start() { }
    [MethodImpl(NoInlining)] public void Update()
    {
        if (!hunting || !creepyMitaT || !playerT) return;
        var to = playerT.position - creepyMitaT.position; to.y = 0;
        creepyMitaT.rotation = Quaternion.Euler(0, MathF.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0);
        if (to.magnitude > Reach)
        {
            creepyMitaT.position += to.normalized * MathF.Min(Speed * Time.deltaTime, to.magnitude - Reach);
            if (Body is { } walking && walking) walking.CrossFade("Walk", .2f, 0);
            return;
        }
        CreepyMitaStayAttack();
        CreepyMitaAttack();
        StopHunter();
    }
    [MethodImpl(NoInlining)] public void FixedUpdate() { }
    [MethodImpl(NoInlining)] public void FreakTP() { }
    [MethodImpl(NoInlining)] public void CreepyMitaStayAttack() { if (Body is { } body && body) body.Play("Attack", 0, 0); }
    [MethodImpl(NoInlining)] public void CreepyMitaAttack() { if (playerT && playerT.GetComponent<PlayerMove>() is { } caught && caught) caught.dontMove = true; }
    [MethodImpl(NoInlining)] public void ResetHunter() => hunting = true;
    [MethodImpl(NoInlining)] public void StopHunter() => hunting = false;
    [MethodImpl(NoInlining)] public void TeleportGlitch() { }
    [MethodImpl(NoInlining)] public void TeleportGlitchPosition() { }
    [MethodImpl(NoInlining)] public void TeleportGlitchStop() { }
    [MethodImpl(NoInlining)] public void ResetAttackPosition() { }
}
