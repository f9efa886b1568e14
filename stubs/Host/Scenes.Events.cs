// Stands in for Chapter2's scene data of native events: Mita's appearance, sources seen and unseen by the player's camera, and Mita's scripted scene.
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace StandInHost;

static partial class Scenes
{
    static RuntimeAnimatorController? appearing;

    // The sources stand at eye height along z = 3, 4 m apart so that a player looking along +z from 3 m in front of one sees that one alone;
    // the switches stand behind them at z = 8 (the appearance at x = 8, the scripted scene at x = 11), where no source is in view.
    static void BuildEvents()
    {
        // Mita's appearance: enabling its script starts a 2 s count, then her body shows and plays Appear.
        var (person, clips) = MitaBody("AppearMita", new(10, 0, 11), appearing ??= MitaController("Appear"));
        var body = person.gameObject;
        body.SetActive(false);
        var appear = new GameObject("MitaAppear").AddComponent<Location18_Mita>();
        appear.mita = body;
        appear.timeAppear = 2;
        StandInPlayerLoop.AddPersistentCall(appear.eventAppear, clips, nameof(Animator_FunctionsOverride.AnimationClipSimple), PersistentListenerMode.Object, Clip("Appear", 1));
        appear.gameObject.SetActive(false);
        Switch("AppearSwitch", new(8, 0, 8), appear.gameObject, nameof(GameObject.SetActive), PersistentListenerMode.Bool, true);

        // Mita's scripted scene on the scene's Mita: three steps 1.5 s apart, each lighting its marker.
        var scripted = Object.FindObjectOfType<MitaPerson>()!.gameObject.AddComponent<MitaEvent>();
        scripted.scrmp = scripted.GetComponent<MitaPerson>();
        scripted.timePoints = new();
        for (var n = 1; n <= 3; n++)
        {
            var step = new TimeEvent { time = 1.5f };
            Show(step._event, Marker("MitaSceneStep" + n, new(11 + n, 3, 8)), true);
            scripted.timePoints.Add(step);
        }
        Switch("MitaSceneSwitch", new(11, 0, 8), scripted, nameof(MitaEvent.Play));

        // Seen and unseen: a plain source, a one-time one and a destroy-on-enter one show markers; the last one only turns its render-texture camera on and off.
        Sight("SeenSign", 10, false, false);
        Sight("OnceSign", 14, true, false);
        Sight("GoneSign", 18, false, true);
        var view = new GameObject("ViewSign");
        view.transform.position = new(22, 1.6f, 3);
        var screen = Child(view.transform, "ViewCamera").gameObject;
        screen.AddComponent<Camera>().targetTexture = new RenderTexture();
        screen.SetActive(false);
        var source = view.AddComponent<Mesh_VisibleEvents>();
        Show(source.eventVisibleEnter, screen, true);
        Show(source.eventVisibleExit, screen, false);
    }

    static void Sight(string name, float x, bool oneTime, bool destroyEnter)
    {
        var source = new GameObject(name).AddComponent<Mesh_VisibleEvents>();
        source.transform.position = new(x, 1.6f, 3);
        source.oneTime = oneTime;
        source.destroyEnter = destroyEnter;
        var marker = Marker(name.Replace("Sign", "Marker"), new(x, 3, 3));
        Show(source.eventVisibleEnter, marker, true);
        if (!destroyEnter) Show(source.eventVisibleExit, marker, false);
    }
}
