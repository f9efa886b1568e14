// Stands in for the game's story presentation classes: 3D dialogues, cutscenes, the phone quest dialogue, the novella with its board game, and the hammer and lamp minigames.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.UI;
using static System.Runtime.CompilerServices.MethodImplOptions;

// A dialogue line shown in the world: it finishes when timeFinish runs out or the player skips it with Space.
public class Dialogue_3DText : MonoBehaviour
{
    public Dialogue_3DText(IntPtr pointer) : base(pointer) { }
    public bool eventFinishOk { get => GetField<bool>(); set => SetField(value); }
    public float timeShow { get => GetField<float>(); set => SetField(value); }
    public float timeFinish { get => GetField<float>(); set => SetField(value); }
    public UnityEvent eventFinish { get => GetField<UnityEvent>() ?? (eventFinish = new()); set => SetField(value); }
    public UnityEvent eventFinishPrint { get => GetField<UnityEvent>() ?? (eventFinishPrint = new()); set => SetField(value); }
    public UnityEvent eventDontVoice { get => GetField<UnityEvent>() ?? (eventDontVoice = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Start() { }
    [MethodImpl(NoInlining)] public void Update()
    {
        if (eventFinishOk) return;
        if (timeShow != -1f && GlobalGame.canSkipDialogue && Input.GetKeyDown(KeyCode.Space)) { SkipDialogue(); return; }
        timeFinish -= Time.deltaTime;
        if (timeFinish <= 0) SkipDialogue();
    }
    [MethodImpl(NoInlining)] public void SkipDialogue()
    {
        if (eventFinishOk) return;
        eventFinishPrint.Invoke();
        eventFinishOk = true;
        eventFinish.Invoke();
    }
}

// A cutscene on a PlayableDirector: Play starts it, and its director's stop raises eventStop.
public class Playable_Animation : MonoBehaviour
{
    public Playable_Animation(IntPtr pointer) : base(pointer) { }
    public PlayableDirector scrpd { get => GetField<PlayableDirector>(); set => SetField(value); }
    public UnityEvent eventStart { get => GetField<UnityEvent>() ?? (eventStart = new()); set => SetField(value); }
    public UnityEvent eventStop { get => GetField<UnityEvent>() ?? (eventStop = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Start()
    {
        if (!scrpd) scrpd = GetComponent<PlayableDirector>();
        if (scrpd) scrpd.stopped += OnPlayableDirectorStopped;
    }
    [MethodImpl(NoInlining)] public void Play()
    {
        if (scrpd) scrpd.Play();
        eventStart.Invoke();
    }
    [MethodImpl(NoInlining)] public void OnPlayableDirectorStopped(PlayableDirector director) => eventStop.Invoke();
}

// The phone quest dialogue: speakers' lines printed one at a time, advanced with Space; each finished line raises its eventFinishText.
public class Location14_GameQuestPlayer : MonoBehaviour
{
    public Location14_GameQuestPlayer(IntPtr pointer) : base(pointer) { }
    public Location14_Dialogue componentDialogue { get => GetField<Location14_Dialogue>(); set => SetField(value); }
    public GameObject frameDialogue { get => GetField<GameObject>(); set => SetField(value); }
    public Location14_ButtonChangeDialogue changeDialogueLeft { get => GetField<Location14_ButtonChangeDialogue>(); set => SetField(value); }
    public Location14_ButtonChangeDialogue changeDialogueRight { get => GetField<Location14_ButtonChangeDialogue>(); set => SetField(value); }
    public int indexDialogueSpeaker { get => GetField<int>(); set => SetField(value); }
    public int indexDialogue { get => GetField<int>(); set => SetField(value); }
    public bool dialoguePrint { get => GetField<bool>(); set => SetField(value); }
    public bool waitQuest { get => GetField<bool>(); set => SetField(value); }
    public float timeDontClickSkip { get => GetField<float>(); set => SetField(value); }
    // Space finishes the printing line, or goes on to the next, while the frame shows and nothing holds clicks back.
    [MethodImpl(NoInlining)] public void Update()
    {
        if (componentDialogue && frameDialogue && frameDialogue.activeInHierarchy && Time.timeScale > 0f && timeDontClickSkip == 0f && !waitQuest
            && Input.GetKeyDown(KeyCode.Space)) DialogueNext();
    }
    Location14_Dialogue.Speaker Speaker => componentDialogue is { } d && d && d.dialogue is { } s && indexDialogueSpeaker >= 0 && indexDialogueSpeaker < s.Length ? s[indexDialogueSpeaker] : null;
    [MethodImpl(NoInlining)] public void DialoguePlay(Location14_Dialogue dialogue)
    {
        componentDialogue = dialogue; indexDialogueSpeaker = 0; indexDialogue = 0; dialoguePrint = true;
        if (frameDialogue) frameDialogue.SetActive(true);
    }
    [MethodImpl(NoInlining)] public void DialogueNext()
    {
        var lines = Speaker?.text;
        if (lines == null) return;
        if (dialoguePrint)
        {
            dialoguePrint = false;
            if (indexDialogue >= 0 && indexDialogue < lines.Length) lines[indexDialogue]?.eventFinishText.Invoke();
            return;
        }
        if (++indexDialogue < lines.Length) dialoguePrint = true;
        else DialogueStop();
    }
    [MethodImpl(NoInlining)] public void DialogueStop()
    {
        var dialogue = componentDialogue;
        componentDialogue = null; dialoguePrint = false;
        if (frameDialogue) frameDialogue.SetActive(false);
        if (dialogue) dialogue.eventFinish.Invoke();
    }
    [MethodImpl(NoInlining)] public void ChangeDialogue(bool right)
    {
        var dialogue = componentDialogue;
        if (!dialogue) return;
        indexDialogueSpeaker = right ? 1 : 0; indexDialogue = 0; dialoguePrint = true;
        (right ? dialogue.eventRight : dialogue.eventLeft).Invoke();
    }
}

public class Location14_ButtonChangeDialogue : MonoBehaviour
{
    public Location14_ButtonChangeDialogue(IntPtr pointer) : base(pointer) { }
    public Location14_GameQuestPlayer main { get => GetField<Location14_GameQuestPlayer>(); set => SetField(value); }
    public bool active { get => GetField(true); set => SetField(value); }
    public bool sideChange { get => GetField<bool>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void OnPointerDown(PointerEventData eventData) { if (active && main) main.ChangeDialogue(sideChange); }
}

public class Location14_Dialogue : MonoBehaviour
{
    public Location14_Dialogue(IntPtr pointer) : base(pointer) { }
    public Location14_GameQuestPlayer main { get => GetField<Location14_GameQuestPlayer>(); set => SetField(value); }
    public Il2CppReferenceArray<Speaker> dialogue { get => GetField<Il2CppReferenceArray<Speaker>>(); set => SetField(value); }
    public UnityEvent eventFinish { get => GetField<UnityEvent>() ?? (eventFinish = new()); set => SetField(value); }
    public UnityEvent eventLeft { get => GetField<UnityEvent>() ?? (eventLeft = new()); set => SetField(value); }
    public UnityEvent eventRight { get => GetField<UnityEvent>() ?? (eventRight = new()); set => SetField(value); }

    public class Speaker : Il2CppSystem.Object
    {
        public Speaker(IntPtr pointer) : base(pointer) { }
        public Speaker() { }
        public Il2CppReferenceArray<Line> text { get => GetField<Il2CppReferenceArray<Line>>(); set => SetField(value); }
    }
    public class Line : Il2CppSystem.Object
    {
        public Line(IntPtr pointer) : base(pointer) { }
        public Line() { }
        public UnityEvent eventFinishText { get => GetField<UnityEvent>() ?? (eventFinishText = new()); set => SetField(value); }
    }
}

// The visual novella: PlayDialogue starts printing a dialogue's strings, a click finishes the print and the next click advances.
public class Location18_Novella : MonoBehaviour
{
    public Location18_Novella(IntPtr pointer) : base(pointer) { }
    public Location18_Dialogue dialoguePlay { get => GetField<Location18_Dialogue>(); set => SetField(value); }
    public int indexDialogue { get => GetField<int>(); set => SetField(value); }
    public int indexStringDialogue { get => GetField<int>(); set => SetField(value); }
    public bool playPrint { get => GetField<bool>(); set => SetField(value); }
    public bool controllDialogue { get => GetField(true); set => SetField(value); }
    public bool dialogueShow { get => GetField<bool>(); set => SetField(value); }
    public float timeWasObject { get => GetField<float>(); set => SetField(value); }
    public Text textDialogue { get => GetField<Text>(); set => SetField(value); }
    public string textNeed { get => GetField(""); set => SetField(value); }
    Location18_Dialogue.DialogueString Current => dialoguePlay is { } d && d && d.dialogues is { } all && indexDialogue >= 0 && indexDialogue < all.Length
        && all[indexDialogue]?.indexStrings is { } strings && indexStringDialogue >= 0 && indexStringDialogue < strings.Length ? strings[indexStringDialogue] : null;
    [MethodImpl(NoInlining)] public void PlayDialogue(Location18_Dialogue dialogue)
    {
        dialoguePlay = dialogue; indexDialogue = 0; indexStringDialogue = -1; dialogueShow = true;
        NextDialogue();
    }
    [MethodImpl(NoInlining)] public void NextDialogue()
    {
        var dialogue = dialoguePlay;
        if (!dialogue) return;
        indexStringDialogue++;
        if (Current is { } line)
        {
            textNeed = line.text; playPrint = true;
            line.eventStart.Invoke();
            return;
        }
        playPrint = false; dialogueShow = false;
        dialogue.eventStop.Invoke();
    }
    [MethodImpl(NoInlining)] public void DialoguePrintFinish()
    {
        playPrint = false;
        if (textDialogue) textDialogue.text = textNeed;
        Current?.eventFinishPrint.Invoke();
    }
    [MethodImpl(NoInlining)] public void Update()
    {
        if (!controllDialogue || !dialogueShow || !(Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))) return;
        if (playPrint) DialoguePrintFinish(); else NextDialogue();
    }
}

public class Location18_Dialogue : MonoBehaviour
{
    public Location18_Dialogue(IntPtr pointer) : base(pointer) { }
    public Il2CppReferenceArray<DialogueBlock> dialogues { get => GetField<Il2CppReferenceArray<DialogueBlock>>(); set => SetField(value); }
    public UnityEvent eventStop { get => GetField<UnityEvent>() ?? (eventStop = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void PlayDialogue()
    {
        var main = FindObjectOfType<Location18_Novella>();
        if (main) main.PlayDialogue(this);
    }

    public class DialogueBlock : Il2CppSystem.Object
    {
        public DialogueBlock(IntPtr pointer) : base(pointer) { }
        public DialogueBlock() { }
        public Il2CppReferenceArray<DialogueString> indexStrings { get => GetField<Il2CppReferenceArray<DialogueString>>(); set => SetField(value); }
    }
    public class DialogueString : Il2CppSystem.Object
    {
        public DialogueString(IntPtr pointer) : base(pointer) { }
        public DialogueString() { }
        public string text { get => GetField(""); set => SetField(value); }
        public UnityEvent eventStart { get => GetField<UnityEvent>() ?? (eventStart = new()); set => SetField(value); }
        public UnityEvent eventFinishPrint { get => GetField<UnityEvent>() ?? (eventFinishPrint = new()); set => SetField(value); }
    }
}

public class Location18_ButtonPointer : MonoBehaviour
{
    public Location18_ButtonPointer(IntPtr pointer) : base(pointer) { }
    public bool active { get => GetField(true); set => SetField(value); }
    public UnityEvent eventDown { get => GetField<UnityEvent>() ?? (eventDown = new()); set => SetField(value); }
    [MethodImpl(NoInlining)] public void OnPointerDown(PointerEventData eventData) { if (active) eventDown.Invoke(); }
}

// Noughts and crosses against Mita: caseClick holds 0 (free), 2 (player) or 1 (Mita) for the nine cells, the marks the plug-in reads.
public class Location18_TicTacToe : MonoBehaviour
{
    static readonly int[][] lines = [[0, 1, 2], [3, 4, 5], [6, 7, 8], [0, 3, 6], [1, 4, 7], [2, 5, 8], [0, 4, 8], [2, 4, 6]];
    public Location18_TicTacToe(IntPtr pointer) : base(pointer) { }
    public Location18_Novella main { get => GetField<Location18_Novella>(); set => SetField(value); }
    public Il2CppSystem.Collections.Generic.List<int> caseClick { get => GetField<Il2CppSystem.Collections.Generic.List<int>>(); set => SetField(value); }
    public Il2CppSystem.Collections.Generic.List<GameObject> cases { get => GetField<Il2CppSystem.Collections.Generic.List<GameObject>>(); set => SetField(value); }
    public int step { get => GetField<int>(); set => SetField(value); }
    public float timeDialogueNext { get => GetField<float>(); set => SetField(value); }
    public bool waitClick { get => GetField<bool>(); set => SetField(value); }
    public bool dialogueDown { get => GetField<bool>(); set => SetField(value); }
    public bool destroyGame { get => GetField<bool>(); set => SetField(value); }
    public UnityEvent eventFinish { get => GetField<UnityEvent>() ?? (eventFinish = new()); set => SetField(value); }
    int Cell(int i) => caseClick is { } c && i < c.Count ? c[i] : -1;
    // A move marks the cell and shows it (the cell's first child for the player, its second for Mita); after Mita's the board waits for a click.
    [MethodImpl(NoInlining)] public void ClickCase(int index, bool player)
    {
        if (destroyGame || Cell(index) != 0) return;
        caseClick![index] = player ? 2 : 1;
        step++;
        if (cases is { } c && index < c.Count && c[index] is { } cell && cell && cell.transform.childCount > (player ? 0 : 1)) cell.transform.GetChild(player ? 0 : 1).gameObject.SetActive(true);
        CanClick(false);
        if (Over) Finish();
        else if (!player) waitClick = true;
    }
    [MethodImpl(NoInlining)] public void CanClick(bool value)
    {
        for (var i = 0; cases != null && i < cases.Count && i < 9; i++)
            if (cases[i] && cases[i].GetComponent<Location18_TicTacToe_Case>() is { } cell && cell) cell.canClick = value && Cell(i) == 0;
    }
    [MethodImpl(NoInlining)] public void StepMita() => ClickCaseMita();
    [MethodImpl(NoInlining)] public void ClickCaseMita()
    {
        var free = Enumerable.Range(0, 9).Where(i => Cell(i) == 0).ToArray();
        if (free.Length > 0) ClickCase(free[UnityEngine.Random.Range(0, free.Length)], false);
    }
    [MethodImpl(NoInlining)] public void MitaCheckRightStep() { }
    [MethodImpl(NoInlining)] public void Finish() { CanClick(false); eventFinish.Invoke(); }
    [MethodImpl(NoInlining)] public void DestroyGame() { destroyGame = true; CanClick(false); Destroy(gameObject); }
    // The click the board waits for makes the free cells clickable; Mita answers the player's move (odd steps) in a frame of her own.
    [MethodImpl(NoInlining)] public void Update()
    {
        if (waitClick && (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))) { waitClick = false; CanClick(true); }
        else if (!destroyGame && step % 2 == 1 && !Over) StepMita();
        if (timeDialogueNext <= 0) return;
        timeDialogueNext -= Time.deltaTime;
        if (timeDialogueNext <= 0 && main) main.NextDialogue();
    }
    bool Over => Winner() != 0 || Enumerable.Range(0, 9).All(i => Cell(i) != 0);
    int Winner() => lines.Select(l => Cell(l[0]) > 0 && Cell(l[0]) == Cell(l[1]) && Cell(l[1]) == Cell(l[2]) ? Cell(l[0]) : 0).FirstOrDefault(x => x != 0);
}

public class Location18_TicTacToe_Case : MonoBehaviour
{
    public Location18_TicTacToe_Case(IntPtr pointer) : base(pointer) { }
    public Location18_TicTacToe main { get => GetField<Location18_TicTacToe>(); set => SetField(value); }
    public int index { get => GetField<int>(); set => SetField(value); }
    public bool canClick { get => GetField<bool>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void OnPointerDown(PointerEventData eventData) { if (canClick && main) main.ClickCase(index, true); }
}
