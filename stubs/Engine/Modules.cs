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
        public float fillAmount { get => GetField(1f); set => SetField(value); }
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
        public bool isOnNavMesh => isActiveAndEnabled;
        public Vector3 destination { get => GetField(transform.position); set => SetField(value); }
        public bool SetDestination(Vector3 target) { destination = target; hasPath = true; return isOnNavMesh; }
        public bool hasPath { get => GetField(false); private set => SetField(value); }
        public bool pathPending => false;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0;
        public bool isStopped { get => GetField(false); set => SetField(value); }
        public float speed { get => GetField(3.5f); set => SetField(value); }
        public float angularSpeed { get => GetField(120f); set => SetField(value); }
        public float acceleration { get => GetField(8f); set => SetField(value); }
        public float stoppingDistance { get => GetField(0f); set => SetField(value); }
        public bool updatePosition { get => GetField(true); set => SetField(value); }
        public bool updateRotation { get => GetField(true); set => SetField(value); }
        public Vector3 velocity { get => GetField(Vector3.zero); set => SetField(value); }
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
        public bool Warp(Vector3 position) { transform.position = position; hasPath = false; return true; }
        public void ResetPath() => hasPath = false;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { public UIBehaviour(IntPtr pointer) : base(pointer) { } }

    public class EventSystem : UIBehaviour
    {
        public EventSystem(IntPtr pointer) : base(pointer) { }
        public static EventSystem? current => FindObjectOfType<EventSystem>();
    }

    public class AbstractEventData : Il2CppSystem.Object
    {
        public AbstractEventData(IntPtr pointer) : base(pointer) { }
        public AbstractEventData() { }
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(IntPtr pointer) : base(pointer) { }
        public BaseEventData(EventSystem? eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(IntPtr pointer) : base(pointer) { }
        public PointerEventData(EventSystem? eventSystem) : base(eventSystem) { }
        public Vector2 position { get => GetField(Vector2.zero); set => SetField(value); }
        public InputButton button { get => GetField(InputButton.Left); set => SetField(value); }
    }

    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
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
        public event Action<PlayableDirector>? played { add => Slot<List<Action<PlayableDirector>>>("played").Add(value!); remove => Slot<List<Action<PlayableDirector>>>("played").Remove(value!); }
        public event Action<PlayableDirector>? stopped { add => Slot<List<Action<PlayableDirector>>>("stopped").Add(value!); remove => Slot<List<Action<PlayableDirector>>>("stopped").Remove(value!); }

        public void Play() { time = 0; state = PlayState.Playing; Raise("played"); Watch(); }
        public void Play(PlayableAsset asset) { playableAsset = asset; Play(); }
        public void Pause() => state = PlayState.Paused;
        public void Resume() { state = PlayState.Playing; Watch(); }
        public void Stop() { if (state != PlayState.Playing && time == 0) return; state = PlayState.Paused; time = 0; Raise("stopped"); }

        void Raise(string key) { foreach (var a in Slot<List<Action<PlayableDirector>>>(key).ToArray()) a((PlayableDirector)Primary); }
        // Applies the current time at once (the stand-in has nothing to pose).
        public void Evaluate() { }

        void Watch()
        {
            var run = GetField(0, "run") + 1; SetField(run, "run");
            void Tick()
            {
                if (!Alive || GetField(0, "run") != run) return;
                if (state == PlayState.Playing) time += Time.deltaTime;
                if (state == PlayState.Playing && time >= duration) Stop(); else if (state == PlayState.Playing) PlayerLoop.Later(0, Tick);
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
