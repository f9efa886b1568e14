// Stands in for the engine's UI, navigation, event system and timeline modules (UnityEngine.UI, .AI, .EventSystems, .Playables).
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Graphic(IntPtr pointer) : base(pointer) { }
        public Color color { get => GetField(Color.white); set => SetField(value); }
    }

    public class Image : Graphic
    {
        public Image(IntPtr pointer) : base(pointer) { }
        public Sprite? sprite { get => GetField<Sprite?>(); set => SetField(value); }
    }

    public class Text : Graphic
    {
        public Text(IntPtr pointer) : base(pointer) { }
        public string text { get => GetField(""); set => SetField(value); }
    }
}

namespace UnityEngine
{
    public class Canvas : Behaviour { public Canvas(IntPtr pointer) : base(pointer) { } }
}

namespace UnityEngine.AI
{
    // The agent's state as data; the stand-in has no navigation mesh to walk.
    public class NavMeshAgent : Behaviour
    {
        public NavMeshAgent(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// This stub reports the agent as on the mesh whenever it is active and enabled. In Unity,
        /// isOnNavMesh is true only when the agent is actually placed on a baked navigation mesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isStopped { get => GetField(false); set => SetField(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public EventSystem(IntPtr pointer) : base(pointer) { }
        public static EventSystem? current => FindObjectOfType<EventSystem>();
    }

    public class PointerEventData : Il2CppSystem.Object
    {
        public PointerEventData(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// This stub ignores the eventSystem argument and keeps nothing from it, unlike Unity,
        /// where the event data stores the event system it was created with.
        /// </summary>
        public PointerEventData(EventSystem? eventSystem) { }
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }

    public class PlayableAsset : Object
    {
        public PlayableAsset(IntPtr pointer) : base(pointer) { }
        public PlayableAsset() { }
        public double duration { get => GetField(1.0); set => SetField(value); }
    }

    // Plays its asset for the asset's duration on the frame clock, then raises stopped.
    public class PlayableDirector : Behaviour
    {
        public PlayableDirector(IntPtr pointer) : base(pointer) { }
        public PlayableAsset? playableAsset { get => GetField<PlayableAsset?>(); set => SetField(value); }
        public double time { get => GetField(0.0); set => SetField(value); }
        public double duration => playableAsset is { } a && a ? a.duration : 0;
        public PlayState state { get => GetField(PlayState.Paused); private set => SetField(value); }
        List<Action<PlayableDirector>> Stopped => Slot<List<Action<PlayableDirector>>>("stopped");
        public event Action<PlayableDirector>? stopped { add => Stopped.Add(value!); remove => Stopped.Remove(value!); }

        public void Play() { time = 0; state = PlayState.Playing; Watch(); }
        public void Pause() => state = PlayState.Paused;
        public void Stop()
        {
            if (state != PlayState.Playing && time == 0) return;
            state = PlayState.Paused; time = 0;
            foreach (var a in Stopped.ToArray()) a((PlayableDirector)Primary);
        }
        // Applies the current time at once (the stand-in has nothing to pose).
        public void Evaluate() { }

        void Watch()
        {
            var run = GetField(0, "run") + 1; SetField(run, "run");
            void Tick()
            {
                if (!Alive || GetField(0, "run") != run || state != PlayState.Playing) return;
                time += Time.deltaTime;
                if (time >= duration) Stop(); else PlayerLoop.Later(0, Tick);
            }
            PlayerLoop.Later(0, Tick);
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // Runs a managed iterator as a coroutine of the behaviour.
    public static class MonoBehaviourExtensions
    {
        public static UnityEngine.Coroutine StartCoroutine(this UnityEngine.MonoBehaviour self, System.Collections.IEnumerator routine) =>
            self.StartCoroutine(new ManagedRoutine(routine));

        sealed class ManagedRoutine(System.Collections.IEnumerator inner) : Il2CppSystem.Collections.IEnumerator
        {
            public override bool MoveNext() => inner.MoveNext();
            public override Il2CppSystem.Object? Current => inner.Current as Il2CppSystem.Object;
            public override void Reset() => inner.Reset();
        }
    }
}
