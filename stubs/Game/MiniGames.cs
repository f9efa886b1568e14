// Stands in for the game's minigame classes: the hammer button duel and the door-lamp switches.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static System.Runtime.CompilerServices.MethodImplOptions;

// Who presses the button first wins the round; the loser loses a heart (hp counts down to -1).
public class Location7_HammerButton : MonoBehaviour
{
    public Location7_HammerButton(IntPtr pointer) : base(pointer) { }
    public int hpPlayer { get => GetField<int>(); set => SetField(value); }
    public int hpMita { get => GetField<int>(); set => SetField(value); }
    public bool canButtonDown { get => GetField<bool>(); set => SetField(value); }
    public float timeTimerMili { get => GetField<float>(); set => SetField(value); }
    public int timeTimer { get => GetField<int>(); set => SetField(value); }
    public float reactionTimeMita { get => GetField<float>(); set => SetField(value); }
    public bool playerWantButtonDown { get => GetField<bool>(); set => SetField(value); }
    public bool playerWantButtonDownBed { get => GetField<bool>(); set => SetField(value); }
    public float timeStartPlay { get => GetField<float>(); set => SetField(value); }
    public float timePlayerWin { get => GetField<float>(); set => SetField(value); }
    public float timeMitaWin { get => GetField<float>(); set => SetField(value); }
    public int playerDialogueActive { get => GetField<int>(); set => SetField(value); }
    public int MitaDialogueActive { get => GetField<int>(); set => SetField(value); }
    public bool smoothDestroy { get => GetField<bool>(); set => SetField(value); }
    public Text timer { get => GetField<Text>(); set => SetField(value); }
    public Image imgCanButton { get => GetField<Image>(); set => SetField(value); }
    public Image imgCantButton { get => GetField<Image>(); set => SetField(value); }
    public Image imgSad { get => GetField<Image>(); set => SetField(value); }
    public Image imgSmile { get => GetField<Image>(); set => SetField(value); }
    public Image imgSmoothDestroy { get => GetField<Image>(); set => SetField(value); }
    public Il2CppReferenceArray<Image> heartsPlayer { get => GetField<Il2CppReferenceArray<Image>>(); set => SetField(value); }
    public Il2CppReferenceArray<Image> heartsMita { get => GetField<Il2CppReferenceArray<Image>>(); set => SetField(value); }
    public Sprite spriteHeartBroke { get => GetField<Sprite>(); set => SetField(value); }
    public Animator animButton { get => GetField<Animator>(); set => SetField(value); }
    public Location7_HammerKey keyDownButton { get => GetField<Location7_HammerKey>(); set => SetField(value); }
    public Animations animations { get => GetField<Animations>(); set => SetField(value); }
    public Il2CppReferenceArray<GameObject> mitaDialogueWin { get => GetField<Il2CppReferenceArray<GameObject>>(); set => SetField(value); }
    public Il2CppReferenceArray<GameObject> playerDialogueWin { get => GetField<Il2CppReferenceArray<GameObject>>(); set => SetField(value); }
    public Il2CppReferenceArray<GameObject> objectsDestroy { get => GetField<Il2CppReferenceArray<GameObject>>(); set => SetField(value); }
    public AudioClip soundTik { get => GetField<AudioClip>(); set => SetField(value); }
    public AudioClip soundStop { get => GetField<AudioClip>(); set => SetField(value); }
    public AudioClip soundGo { get => GetField<AudioClip>(); set => SetField(value); }
    static void Show(Component c, bool value) { if (c) c.gameObject.SetActive(value); }
    [MethodImpl(NoInlining)] public void StartTimer() { timeTimer = 3; timeTimerMili = 1; Show(timer, true); if (timer) timer.text = "3"; AudioPlay(soundTik); }
    [MethodImpl(NoInlining)] public void ButtonOn() { canButtonDown = true; Show(imgCanButton, true); Show(imgCantButton, false); AudioPlay(soundGo); }
    // Each round starts afresh: the key up, the faces hidden, the button not yet live.
    [MethodImpl(NoInlining)] public void PlayGame()
    {
        timeStartPlay = 1; canButtonDown = false; playerWantButtonDown = false;
        if (keyDownButton) keyDownButton.keyDown = false;
        Show(imgCanButton, false); Show(imgCantButton, true); Show(imgSad, false); Show(imgSmile, false);
        StartTimer();
    }
    [MethodImpl(NoInlining)] public void ButtonDownPlayer()
    {
        playerWantButtonDown = true;
        if (animButton) animButton.SetBool("Down", true);
        if (canButtonDown && !playerWantButtonDownBed) MitaDamage(); else PlayerDamage();
        canButtonDown = false;
    }
    [MethodImpl(NoInlining)] public void ButtonDownMita() { PlayerDamage(); canButtonDown = false; }
    [MethodImpl(NoInlining)] public void PlayerDamage() => Damage(heartsPlayer, hpPlayer--, imgSad);
    [MethodImpl(NoInlining)] public void MitaDamage() => Damage(heartsMita, hpMita--, imgSmile);
    void Damage(Il2CppReferenceArray<Image> hearts, int heart, Image face)
    {
        if (hearts != null && heart >= 0 && heart < hearts.Length && hearts[heart]) hearts[heart].sprite = spriteHeartBroke;
        Show(face, true);
    }
    [MethodImpl(NoInlining)] public void MitaHammerDrop() { if (mitaDialogueWin is { } d && MitaDialogueActive < d.Length && d[MitaDialogueActive]) d[MitaDialogueActive].SetActive(true); MitaDialogueActive++; }
    [MethodImpl(NoInlining)] public void PlayerHammerDrop() { if (playerDialogueWin is { } d && playerDialogueActive < d.Length && d[playerDialogueActive]) d[playerDialogueActive].SetActive(true); playerDialogueActive++; }
    [MethodImpl(NoInlining)] public void SmoothDestroy() { smoothDestroy = true; Show(imgSmoothDestroy, true); }
    [MethodImpl(NoInlining)] public void AudioPlay(AudioClip clip) { }
    // The round timer counts down; at zero the button goes live. The fade of a smooth destroy runs here too.
    [MethodImpl(NoInlining)] public void Update()
    {
        if (smoothDestroy && imgSmoothDestroy) { var c = imgSmoothDestroy.color; c.a = Math.Min(1, c.a + Time.deltaTime); imgSmoothDestroy.color = c; }
        if (timeTimer <= 0 || canButtonDown) return;
        timeTimerMili -= Time.deltaTime;
        if (timeTimerMili > 0) return;
        timeTimerMili = 1; timeTimer--;
        if (timer) timer.text = timeTimer.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (timeTimer > 0) AudioPlay(soundTik); else ButtonOn();
    }

    // The animation players and timelines each side plays during a round.
    public class Animations : Il2CppSystem.Object
    {
        public Animations(IntPtr pointer) : base(pointer) { }
        public Animations() { }
        public Time_Events mitaButtonDown { get => GetField<Time_Events>(); set => SetField(value); }
        public Time_Events mitaButtonDownStop { get => GetField<Time_Events>(); set => SetField(value); }
        public Time_Events mitaButtonTakeHammer { get => GetField<Time_Events>(); set => SetField(value); }
        public Time_Events mitaButtonTakeHammerPlayerBed { get => GetField<Time_Events>(); set => SetField(value); }
        public Time_Events mitaStartHold { get => GetField<Time_Events>(); set => SetField(value); }
        public ObjectAnimationPlayer playerButtonDown { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
        public ObjectAnimationPlayer playerButtonDownStop { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
        public ObjectAnimationPlayer playerButtonTakeHammer { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
        public ObjectAnimationPlayer playerButtonCancel { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
        public ObjectAnimationPlayer playerStartHold { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
        public ObjectAnimationPlayer playerKickMe { get => GetField<ObjectAnimationPlayer>(); set => SetField(value); }
    }
}

// The hammer's key: pressing it raises eventKeyDown.
public class Location7_HammerKey : MonoBehaviour
{
    public Location7_HammerKey(IntPtr pointer) : base(pointer) { }
    public bool keyDown { get => GetField<bool>(); set => SetField(value); }
    public UnityEvent eventKeyDown { get => GetField<UnityEvent>() ?? (eventKeyDown = new()); set => SetField(value); }
    public void KeyDown() { keyDown = true; eventKeyDown.Invoke(); }
}

// Two switches each turn the lamp over; Mita readies the round.
public class Location17_DoorLamp : MonoBehaviour
{
    const float SwitchTime = .5f;
    public Location17_DoorLamp(IntPtr pointer) : base(pointer) { }
    public bool withMita { get => GetField<bool>(); set => SetField(value); }
    public bool lampActive { get => GetField<bool>(); set => SetField(value); }
    public float timeRightSwitch { get => GetField<float>(); set => SetField(value); }
    public float timeLeftSwitch { get => GetField<float>(); set => SetField(value); }
    public bool ready { get => GetField<bool>(); set => SetField(value); }
    public bool playerUseSwitch { get => GetField<bool>(); set => SetField(value); }
    public int indexLoseEvent { get => GetField<int>(); set => SetField(value); }
    public Il2CppReferenceArray<UnityEvent> playerLoseEvent { get => GetField<Il2CppReferenceArray<UnityEvent>>(); set => SetField(value); }
    public MeshRenderer meshLamp { get => GetField<MeshRenderer>(); set => SetField(value); }
    public Color colorLampLight { get => GetField(Color.white); set => SetField(value); }
    public AudioSource audioLamp { get => GetField<AudioSource>(); set => SetField(value); }
    public Il2CppReferenceArray<AudioClip> soundsLamp { get => GetField<Il2CppReferenceArray<AudioClip>>(); set => SetField(value); }
    public UnityEvent eventReady { get => GetField<UnityEvent>() ?? (eventReady = new()); set => SetField(value); }
    public UnityEvent eventPlayerLose { get => GetField<UnityEvent>() ?? (eventPlayerLose = new()); set => SetField(value); }
    public UnityEvent eventSwitchPlayerLose { get => GetField<UnityEvent>() ?? (eventSwitchPlayerLose = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void SwitchLeft() { timeLeftSwitch = SwitchTime; Switched(); }
    [MethodImpl(NoInlining)] public void SwitchRight() { timeRightSwitch = SwitchTime; Switched(); }
    void Switched()
    {
        playerUseSwitch = true; lampActive = !lampActive;
        if (meshLamp) meshLamp.material.SetColor("_EmissionColor", lampActive ? colorLampLight : Color.black);
    }
    [MethodImpl(NoInlining)] public void MitaSwitchReady()
    {
        ready = true;
        eventReady.Invoke();
    }
    [MethodImpl(NoInlining)] public void Update()
    {
        timeLeftSwitch = Math.Max(0, timeLeftSwitch - Time.deltaTime);
        timeRightSwitch = Math.Max(0, timeRightSwitch - Time.deltaTime);
    }
}
