// Stands in for the scene data of Chapter4's story presentation: the phone quest dialogue with its side buttons, a dialogue line in the world and a cutscene, each started by a switch.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;

namespace StandInHost;

static partial class Scenes
{
    // Each switch (key E within 2 m) starts one piece; the markers its events switch on and off show each step.
    static void BuildPresentation()
    {
        // The phone plays a dialogue of two lines; each printed line and the dialogue's end light a marker.
        var phone = new GameObject("Phone");
        phone.transform.position = new(8, 1, 0);
        var quest = phone.AddComponent<Location14_GameQuestPlayer>();
        quest.frameDialogue = Child(phone.transform, "PhoneFrame").gameObject;
        quest.frameDialogue.SetActive(false);
        var dialogue = Child(phone.transform, "PhoneDialogue").gameObject.AddComponent<Location14_Dialogue>();
        dialogue.main = quest;
        // The left speaker's two lines, and one for the right speaker that the side buttons switch to.
        dialogue.dialogue = new([new() { text = new([Line(Marker("PhoneLine1", new(8, 2, 0))), Line(Marker("PhoneLine2", new(8, 2.5f, 0)))]) }, new() { text = new([new()]) }]);
        Show(dialogue.eventFinish, Marker("PhoneEnd", new(8, 3, 0)), true);
        Switch("PhoneSwitch", new(8, 0, 0), quest, nameof(Location14_GameQuestPlayer.DialoguePlay), PersistentListenerMode.Object, dialogue);
        // The phone's side buttons are UI; PhoneSideRight shows while the right side is on.
        quest.changeDialogueLeft = SideButton("PhoneLeft", new(8, 0, -3), quest, false);
        quest.changeDialogueRight = SideButton("PhoneRight", new(8, 0, 3), quest, true);
        var right = Marker("PhoneSideRight", new(8.5f, 2, 0));
        Show(dialogue.eventRight, right, true);
        Show(dialogue.eventLeft, right, false);

        // Two lines, each finished by its time (8 s) or by a skip (Space): its print and its end light a marker each.
        for (var n = 1; n <= 2; n++)
        {
            float z = (n - 1) * 4;
            var line = Marker($"WorldLine{n}", new(11, 2, z)).AddComponent<Dialogue_3DText>();
            line.timeFinish = 8;
            Show(line.eventFinishPrint, Marker($"WorldLine{n}Printed", new(11, 2.5f, z)), true);
            Show(line.eventFinish, Marker($"WorldLine{n}Done", new(11, 3, z)), true);
            Switch($"WorldLine{n}Switch", new(11, 0, z), line.gameObject, nameof(GameObject.SetActive), PersistentListenerMode.Bool, true);
        }

        // The cutscene's timeline runs 4 s; its marker shows from its start to its stop.
        var cutscene = new GameObject("Cutscene");
        cutscene.transform.position = new(14, 2, 0);
        var director = cutscene.AddComponent<PlayableDirector>();
        director.playableAsset = new PlayableAsset { name = "CutsceneTimeline", duration = 4 };
        var animation = cutscene.AddComponent<Playable_Animation>();
        animation.scrpd = director;
        var playing = Marker("CutscenePlaying", new(14, 3, 0));
        Show(animation.eventStart, playing, true);
        Show(animation.eventStop, playing, false);
        Switch("CutsceneSwitch", new(14, 0, 0), animation, nameof(Playable_Animation.Play));
    }

    static Location14_ButtonChangeDialogue SideButton(string name, Vector3 at, Location14_GameQuestPlayer quest, bool right)
    {
        var button = UiPress<Location14_ButtonChangeDialogue>(name, at, nameof(Location14_ButtonChangeDialogue.OnPointerDown));
        button.main = quest;
        button.sideChange = right;
        return button;
    }

    static Location14_Dialogue.Line Line(GameObject marker)
    {
        var line = new Location14_Dialogue.Line();
        Show(line.eventFinishText, marker, true);
        return line;
    }
}
