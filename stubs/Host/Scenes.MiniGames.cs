// Stands in for Chapter3's story content: the novella with its noughts-and-crosses board, the hammer duel and the door lamp, each started by switches as scene data holds them.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace StandInHost;

static partial class Scenes
{
    // Switches stand 2.5 m apart along z = 0 (novella, hammer, hammer key, lamp left, lamp right), on the board's 3 x 3 grid behind them
    // and at the novella's button in front of them.
    static void BuildMiniGames()
    {
        // The novella: two lines whose start, print and the dialogue's stop switch markers on.
        var novella = new GameObject("Novella").AddComponent<Location18_Novella>();
        var dialogue = new GameObject("NovellaDialogue").AddComponent<Location18_Dialogue>();
        dialogue.dialogues = new Il2CppReferenceArray<Location18_Dialogue.DialogueBlock>([new() { indexStrings = new([Line(1, "Let's play a game."), Line(2, "You start.")]) }]);
        Show(dialogue.eventStop, "NovellaEnd");
        Switch("NovellaSwitch", new(8, 0, 0), dialogue, nameof(Location18_Dialogue.PlayDialogue));
        // The novella's button is UI.
        Show(UiPress<Location18_ButtonPointer>("NovellaButton", new(8, 0, -3), nameof(Location18_ButtonPointer.OnPointerDown)).eventDown, "NovellaButtonDown");

        // The board: each cell is a switch whose click is the cell's pointer press; its children show the player's and Mita's mark.
        var board = new GameObject("Board").AddComponent<Location18_TicTacToe>();
        board.main = novella;
        board.caseClick = new();
        board.cases = new();
        board.waitClick = true;
        for (var i = 0; i < 9; i++)
        {
            var cell = Child(board.transform, "BoardCell" + i);
            cell.position = new(8 + 2.5f * (i % 3), 0, 3 + 2.5f * (i / 3));
            Child(cell, "BoardMarkPlayer" + i).gameObject.SetActive(false);
            Child(cell, "BoardMarkMita" + i).gameObject.SetActive(false);
            var item = cell.gameObject.AddComponent<Location18_TicTacToe_Case>();
            item.main = board; item.index = i;
            StandInPlayerLoop.AddPersistentCall(cell.gameObject.AddComponent<ObjectInteractive>().eventClick, item, nameof(Location18_TicTacToe_Case.OnPointerDown), PersistentListenerMode.Object);
            board.caseClick.Add(0);
            board.cases.Add(cell.gameObject);
        }
        Show(board.eventFinish, "BoardEnd");

        // The hammer duel: three hearts a side, the timer and the four faces as children; its key presses the player's button.
        var hammer = new GameObject("Hammer").AddComponent<Location7_HammerButton>();
        hammer.transform.position = new(11.75f, 1, -2);
        var heart = new Sprite { name = "Heart" };
        hammer.spriteHeartBroke = new Sprite { name = "HeartBroke" };
        hammer.heartsPlayer = new([.. Enumerable.Range(0, 3).Select(i => Part<Image>(hammer, "HammerHeartPlayer" + i, true))]);
        hammer.heartsMita = new([.. Enumerable.Range(0, 3).Select(i => Part<Image>(hammer, "HammerHeartMita" + i, true))]);
        foreach (var image in hammer.heartsPlayer.Concat(hammer.heartsMita)) image.sprite = heart;
        hammer.hpPlayer = hammer.hpMita = 2;
        hammer.timer = Part<Text>(hammer, "HammerTimer", false);
        hammer.imgCanButton = Part<Image>(hammer, "HammerCan", false);
        hammer.imgCantButton = Part<Image>(hammer, "HammerCant", true);
        hammer.imgSad = Part<Image>(hammer, "HammerSad", false);
        hammer.imgSmile = Part<Image>(hammer, "HammerSmile", false);
        hammer.keyDownButton = new GameObject("HammerKey").AddComponent<Location7_HammerKey>();
        StandInPlayerLoop.AddPersistentCall(hammer.keyDownButton.eventKeyDown, hammer, nameof(Location7_HammerButton.ButtonDownPlayer));
        Switch("HammerSwitch", new(10.5f, 0, 0), hammer, nameof(Location7_HammerButton.PlayGame));
        Switch("HammerKeySwitch", new(13, 0, 0), hammer.keyDownButton, nameof(Location7_HammerKey.KeyDown));

        // The door lamp between its two switches; its glass glows with the lamp.
        var lamp = new GameObject("DoorLamp").AddComponent<Location17_DoorLamp>();
        lamp.transform.position = new(16.75f, 2, 0);
        lamp.meshLamp = lamp.gameObject.AddComponent<MeshRenderer>();
        lamp.meshLamp.material = new Material { name = "DoorLampGlass" };
        Switch("DoorLampLeft", new(15.5f, 0, 0), lamp, nameof(Location17_DoorLamp.SwitchLeft));
        Switch("DoorLampRight", new(18, 0, 0), lamp, nameof(Location17_DoorLamp.SwitchRight));
    }

    static Location18_Dialogue.DialogueString Line(int n, string text)
    {
        var line = new Location18_Dialogue.DialogueString { text = text };
        Show(line.eventStart, "NovellaShown" + n);
        Show(line.eventFinishPrint, "NovellaPrinted" + n);
        return line;
    }

    // A marker object, off until the event's scene-data call switches it on.
    static void Show(UnityEvent e, string marker) => Show(e, Marker(marker, default), true);

    static T Part<T>(Component parent, string name, bool active) where T : Component
    {
        var part = Child(parent.transform, name).gameObject;
        part.SetActive(active);
        return part.AddComponent<T>();
    }
}
