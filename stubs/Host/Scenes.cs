// Stands in for the game's build settings and scene contents: a menu scene and five story scenes, each built as a small world when it loads.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace StandInHost;

static partial class Scenes
{
    public const string Menu = "SceneMenu", First = "Chapter1";
    static readonly string[] story = ["Chapter1", "Chapter2", "Chapter3", "Chapter4", "Chapter5"];
    public static readonly string[] Names = [Menu, .. story];
    // Controllers are assets: made once, shared by every scene that uses them.
    static RuntimeAnimatorController? rig, mita;

    public static void Install()
    {
        StandInPlayerLoop.SetBuildSettings(["Assets/Scenes/" + Menu + ".unity", .. story.Select(s => "Assets/Scenes/Game/" + s + ".unity")]);
        StandInPlayerLoop.SetSceneBuilder(Build);
    }

    static void Build(string scene)
    {
        Transition();
        if (scene == Menu) { BuildMenu(); MenuButton(); return; }
        if (story.Contains(scene)) { BuildStory(); Ways(scene); }
        if (scene == "Chapter3") BuildMiniGames();
        if (scene == "Chapter4") BuildPresentation();
        if (scene == "Chapter5") BuildEncounters();
        if (scene == "Chapter2") BuildEvents();
    }

    static void Transition()
    {
        var game = new GameObject("Game") { tag = "Game" };
        var ui = new GameObject("Interface"); ui.transform.SetParent(game.transform, false);
        var black = new GameObject("BlackScreen"); black.transform.SetParent(ui.transform, false);
        black.AddComponent<BlackScreen>();
    }

    // The menu's "load chapter" cases: each story scene from its start (0) and from its one checkpoint (1).
    static void BuildMenu()
    {
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        var menu = new GameObject("Menu").AddComponent<Menu>();
        menu.casesLoad = story.SelectMany(s => new[] { Case(s, s + "Start", 0), Case(s, s + "Lamp", 1) }).ToArray();
    }

    static Menu.CaseLoad Case(string scene, string marker, int level) => new() { nameScene = scene, nameSave = marker, level = level };

    static void BuildStory()
    {
        var player = Player();
        GlobalTag.player = player.gameObject;
        new GameObject("GameController").AddComponent<GameController>().scrpm = player;

        var door = new GameObject("Door");
        door.transform.position = new(0, 0, 2);
        door.AddComponent<ObjectDoor>();

        // A click on the switch lights the lamp: one persistent listener, as scene data holds it.
        var lamp = new GameObject("Lamp");
        lamp.transform.position = new(-1, 2, 1);
        lamp.AddComponent<MeshRenderer>();
        lamp.SetActive(false);
        var button = new GameObject("Switch");
        button.transform.position = new(-1, 0, 1);
        StandInPlayerLoop.AddPersistentCall(button.AddComponent<ObjectInteractive>().eventClick, lamp, nameof(GameObject.SetActive), PersistentListenerMode.Bool, true);

        var mitaRoot = new GameObject("Mita");
        mitaRoot.transform.position = new(3, 0, 4);
        var person = mitaRoot.AddComponent<MitaPerson>();
        person.nma = mitaRoot.AddComponent<NavMeshAgent>();
        person.animMita = Child(mitaRoot.transform, "MitaRig").gameObject.AddComponent<Animator>();
        person.animMita.runtimeAnimatorController = mita ??= MitaController();
        var follow = mitaRoot.AddComponent<Location5_MitaFollowPlayer>();
        follow.anim = person.animMita;
        follow.target = player.transform;

        // Checkpoint 1 of the chapter starts the player beside the lamp.
        var checkpoint = new UnityEvent();
        checkpoint.AddListener(() => { if (player) player.transform.position = new(-1, 0, 2); });
        new GameObject("World").AddComponent<World>().levelLoad = new Il2CppReferenceArray<UnityEvent>([checkpoint]);
    }

    // The player: its camera at eye height and a rig whose skinned body is bound to the rig's bones.
    static PlayerMove Player()
    {
        var root = new GameObject("Player") { tag = "Player" };
        var move = root.AddComponent<PlayerMove>();
        var camera = Child(root.transform, "Main Camera");
        camera.localPosition = new(0, 1.6f, 0);
        camera.gameObject.tag = "MainCamera";
        camera.gameObject.AddComponent<Camera>();
        var skeleton = Child(root.transform, "Rig");
        var hips = Child(skeleton, "Hips"); hips.localPosition = new(0, 1, 0);
        var spine = Child(hips, "Spine"); spine.localPosition = new(0, .3f, 0);
        var head = Child(spine, "Head"); head.localPosition = new(0, .4f, 0);
        var body = Child(skeleton, "Body").gameObject.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = "Body" };
        body.sharedMaterials = new Il2CppReferenceArray<Material>([new Material { name = "Skin" }]);
        body.bones = new Il2CppReferenceArray<Transform>([hips, spine, head]);
        body.rootBone = hips;
        move.animPerson = skeleton.gameObject.AddComponent<Animator>();
        move.animPerson.avatar = new Avatar { name = "PlayerAvatar" };
        move.animPerson.runtimeAnimatorController = rig ??= Controller("PlayerRig", "Idle", "Walk");
        return move;
    }

    static ObjectInteractive Switch(string name, Vector3 at, Object? target, string method, PersistentListenerMode mode = PersistentListenerMode.Void, object? argument = null)
    {
        var button = new GameObject(name);
        button.transform.position = at;
        var click = button.AddComponent<ObjectInteractive>();
        if (target is not null) StandInPlayerLoop.AddPersistentCall(click.eventClick, target, method, mode, argument);
        return click;
    }

    // A UI button (on a Canvas) pressed through its switch, as a pointer press is: it runs where it is made, not as a shared interaction.
    static T UiPress<T>(string name, Vector3 at, string method) where T : Component
    {
        var press = Switch(name, at, null, "");
        press.gameObject.AddComponent<Canvas>();
        var button = press.gameObject.AddComponent<T>();
        StandInPlayerLoop.AddPersistentCall(press.eventClick, button, method, PersistentListenerMode.Object);
        return button;
    }

    // A Mita body of her own: her person and agent on the root, her animator and its clip player on the rig.
    static (MitaPerson Person, Animator_FunctionsOverride Clips) MitaBody(string name, Vector3 at, RuntimeAnimatorController controller)
    {
        var root = new GameObject(name);
        root.transform.position = at;
        var person = root.AddComponent<MitaPerson>();
        person.nma = root.AddComponent<NavMeshAgent>();
        var rig = Child(root.transform, name + "Rig").gameObject;
        person.animMita = rig.AddComponent<Animator>();
        person.animMita.runtimeAnimatorController = controller;
        var clips = rig.AddComponent<Animator_FunctionsOverride>();
        clips.anim = person.animMita;
        return (person, clips);
    }

    static GameObject Marker(string name, Vector3 at)
    {
        var marker = new GameObject(name);
        marker.transform.position = at;
        marker.AddComponent<MeshRenderer>();
        marker.SetActive(false);
        return marker;
    }

    // A scene-data call in the event that switches the marker on or off.
    static void Show(UnityEvent e, GameObject marker, bool on) => StandInPlayerLoop.AddPersistentCall(e, marker, nameof(GameObject.SetActive), PersistentListenerMode.Bool, on);

    static Trigger_Event Zone(string name, Vector3 at, Vector3 size, GameObject player)
    {
        var zone = new GameObject(name);
        zone.transform.position = at;
        var box = zone.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = size;
        var trigger = zone.AddComponent<Trigger_Event>();
        trigger.objectTarget = player;
        return trigger;
    }

    static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    // A controller of one layer with these states.
    static RuntimeAnimatorController Controller(string name, params string[] states)
    {
        var c = new RuntimeAnimatorController(name);
        c.AddLayer("Base Layer", 1, states);
        return c;
    }

    // The controller that NativeAnimatorDescriptors verified: its name, two layers, four parameters and the "Base Layer.Idle" probe;
    // a Mita with clips of her own has them as further states.
    static RuntimeAnimatorController MitaController(params string[] clips)
    {
        var c = new RuntimeAnimatorController("MitaStandIn");
        c.AddLayer("Base Layer", 2, ["Idle", "Walk", .. clips]);
        c.AddLayer("Face", 1, "Neutral", "Smile");
        c.AddParameter("Speed", AnimatorControllerParameterType.Float);
        c.AddParameter("Emotion", AnimatorControllerParameterType.Int);
        c.AddParameter("Walk", AnimatorControllerParameterType.Bool);
        c.AddParameter("Wave", AnimatorControllerParameterType.Trigger);
        return c;
    }
}
