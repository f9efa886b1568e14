/*
 * Gates native Mita controller calls through Harmony prefixes. Install patches the controllers'
 * public void instance methods with Prefix, and patches MoveNext on three MitaEvent coroutine
 * types with CoroutinePrefix. Prefix looks up the guard that Register stored under the component's
 * instance id. When there is none, AutoDiscover runs the refresh callbacks registered for that
 * scene and checks again. CoroutinePrefix uses the same host-mode sources and discoveries to pause
 * story coroutines on guests. ApproveEncounter sets a thread-local component and method, which
 * IsApprovedEncounter matches until the returned scope is disposed.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace MimeZa.GameIntegration;

/// <summary>
/// Harmony prefixes on the native Mita controllers: each call is allowed or
/// blocked by the guard registered for its component, and the story coroutines
/// of MitaEvent are paused on guests.
/// </summary>
internal static class MitaAuthorityGuards {
	/// <summary>
	/// Keyed by Behaviour.GetInstanceID. Register overwrites an earlier entry for the same id, and
	/// Remove drops the guard and the host-mode source together.
	/// </summary>
	private static readonly Dictionary<int,Func<string,bool>> guards = [];
	private static readonly Dictionary<int,Func<bool>> hostModes = [];
	/// <summary>
	/// Filled by Install for each patched coroutine type, so CoroutinePrefix can read the MitaEvent
	/// owner and the iterator state.
	/// </summary>
	private static readonly Dictionary<Type,PropertyInfo> iteratorOwners = [];
	private static readonly Dictionary<Type,PropertyInfo> iteratorStates = [];
	/// <summary>
	/// Keyed by the owner passed to RegisterDiscovery. Each entry holds a scene name, a refresh
	/// callback and a host-mode source.
	/// </summary>
	private static readonly Dictionary<object,Discovery> discoveries = [];
	/// <summary>
	/// Ids that stayed without a guard after a refresh pass, so AutoDiscover does not retry them.
	/// Register removes an id once it gets a guard.
	/// </summary>
	private static readonly HashSet<int> unknownComponents = [];
	/// <summary>
	/// Set while refresh callbacks run, so a patched call made from inside a refresh cannot start a
	/// nested discovery.
	/// </summary>
	private static bool discovering;
	private static readonly Harmony harmony = new("dev.example.misidecoop.mita-authority");
	private static bool installed;
	/// <summary>
	/// Holds the Time.frameCount of the last discovery pass. It starts at -1 so the first frame can
	/// run one.
	/// </summary>
	private static int lastDiscoveryFrame = -1;
	/// <summary>
	/// Thread-static, so an approval covers only calls on the thread that opened the
	/// EncounterScope. A null method means nothing is approved.
	/// </summary>
	[ThreadStatic] private static int permittedComponentId;
	[ThreadStatic] private static string? permittedMethod;
	internal static int PatchedMethods { get; private set; }
	internal static int PatchFailures { get; private set; }
	internal static int SkippedSharedMethods { get; private set; }
	internal static long PausedCoroutineTicks { get; private set; }
	internal static int DiscoveryFailures { get; private set; }

	internal static void Install() {
		// Repeat calls return at once, so this class patches each method no more than once.
		if(installed)return;
		installed=true;
		Type[] owners=[
			typeof(MitaPerson), typeof(MitaLifeEmotion), typeof(MitaEvent), typeof(MitaAIMovePoint),
			typeof(Location5_MitaFollowPlayer), typeof(Location5_MitaLegs), typeof(Location6_MitaKiller),
			typeof(Location8_MitaBrokeLife), typeof(Location10_MitaInShadow), typeof(Location11_BlackMita),
			typeof(Location15_MitaKind_Follow), typeof(Location17_MitaWalk), typeof(Location18_Mita),
			typeof(Location34_Communication), typeof(Mob_ChibiMita), typeof(Mob_ChibiMita_Animation),
			typeof(Character_Look), typeof(Animator_FunctionsOverride)
		];
		foreach(Type owner in owners)foreach(MethodInfo method in owner.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.DeclaredOnly)) {
			// Prefix has no __result parameter, so only void methods are patched. Start and
			// property accessors are skipped as well.
			if(method.IsSpecialName||method.Name=="Start"||method.Name.StartsWith("get_",StringComparison.Ordinal)||
			   method.Name.StartsWith("set_",StringComparison.Ordinal)||method.ReturnType!=typeof(void))continue;
			// Methods that NativePatchSafety rejects are counted and skipped. A failed Patch is
			// counted and does not stop the remaining methods.
			if(!NativePatchSafety.IsSafe(method)){SkippedSharedMethods++;continue;}
			try{
				harmony.Patch(method,prefix:new(typeof(MitaAuthorityGuards),nameof(Prefix)));
				PatchedMethods++;
			}catch{PatchFailures++;}
		}
		foreach(Type nested in typeof(MitaEvent).GetNestedTypes(BindingFlags.Public|BindingFlags.NonPublic)) {
			if(nested.Name is not("_PlayTimeAnimation_d__16"or"_PlayTimeAnimationAfterEvent_d__17"or"_PlayTimeTimer_d__18"))continue;
			PropertyInfo? owner=nested.GetProperty("__4__this");
			PropertyInfo? state=nested.GetProperty("__1__state");
			MethodInfo? move=nested.GetMethod("MoveNext",BindingFlags.Instance|BindingFlags.Public);
			// A type without a MitaEvent owner property, an int state property and a bool MoveNext
			// counts as a failure. This way CoroutinePrefix never meets a type with no stored
			// owner property.
			if(owner?.PropertyType!=typeof(MitaEvent)||state?.PropertyType!=typeof(int)||move?.ReturnType!=typeof(bool)) {
				PatchFailures++;
				continue;
			}
			if(!NativePatchSafety.IsSafe(move)){SkippedSharedMethods++;continue;}
			try{
				iteratorOwners[nested]=owner;
				iteratorStates[nested]=state;
				harmony.Patch(move,prefix:new(typeof(MitaAuthorityGuards),nameof(CoroutinePrefix)));
				PatchedMethods++;
			}catch{PatchFailures++;}
		}
	}

	/// <summary>Attach the call guard and host-mode source for one native component.</summary>
	internal static void Register(Behaviour component,Func<string,bool> allow,Func<bool> isHost) {
		int id=component.GetInstanceID();
		guards[id]=allow;hostModes[id]=isHost;unknownComponents.Remove(id);
	}
	internal static void RegisterDiscovery(object owner,string scene,Action refresh,Func<bool> isHost)=>
		discoveries[owner]=new(scene,refresh,isHost);
	internal static void RemoveDiscovery(object owner) {
		discoveries.Remove(owner);
		if(discoveries.Count==0)unknownComponents.Clear();
	}
	/// <summary>
	/// The scope saves the previous thread-static pair and restores it on Dispose, so nested
	/// approvals unwind in order.
	/// </summary>
	internal static IDisposable ApproveEncounter(Behaviour component,string method)=>new EncounterScope(component.GetInstanceID(),method);
	/// <summary>
	/// Needs the same instance id, plus a method equal to the approved one or allowed under it. For
	/// example, approving Kill also passes a nested PlayerLose.
	/// </summary>
	internal static bool IsApprovedEncounter(Behaviour component,string method)=>
		component.GetInstanceID()==permittedComponentId&&permittedMethod is not null&&MitaAuthorityPolicy.ApprovedNested(permittedMethod,method);
	internal static void Remove(Behaviour component) {
		if(component) {guards.Remove(component.GetInstanceID());hostModes.Remove(component.GetInstanceID());}
	}
	internal static void Remove(int componentId) {guards.Remove(componentId);hostModes.Remove(componentId);}

	private static bool Prefix(Behaviour __instance,MethodBase __originalMethod) {
		// Rejected methods and destroyed components run unguarded, because Unity's bool conversion
		// is false for a destroyed object.
		if(!NativePatchSafety.IsSafe(__originalMethod)||!__instance)return true;
		int id=__instance.GetInstanceID();
		// Discovery runs before the lookup, so a guard registered during the refresh already
		// decides this call.
		if(!guards.ContainsKey(id))AutoDiscover(__instance,id);
		string type=__instance.GetIl2CppType().Name;
		bool directConsequence=MitaAuthorityPolicy.IsPlayerConsequence(type,__originalMethod.Name);
		// Inside a GuestReplayScope every call runs except player consequences, which still go
		// through the guard or the unregistered check.
		if(GuestReplayScope.AllowsGuestReplay&&!directConsequence)return true;
		// The guard sees only the method name. Returning false makes Harmony skip the original.
		if(guards.TryGetValue(id,out Func<string,bool>? shouldRun))return shouldRun(__originalMethod.Name);
		// An unregistered Mita controller stays blocked while a guest-side
		// discovery owns its scene; any other component runs as usual.
		if(DedicatedMita(type)&&discoveries.Values.Any(x=>x.Scene==__instance.gameObject.scene.name&&!x.IsHost()))return false;
		return true;
	}
	/// <summary>
	/// Character_Look and Animator_FunctionsOverride are patched but left out here, so unregistered
	/// ones run even in a scene discovered by a guest.
	/// </summary>
	private static bool DedicatedMita(string type)=>type is"MitaPerson"or"MitaLifeEmotion"or"MitaAIMovePoint"or"Location18_Mita"or"MitaEvent"or"Location5_MitaFollowPlayer"or"Location15_MitaKind_Follow"or"Location5_MitaLegs"or"Location6_MitaKiller"or"Location11_BlackMita"or"Location8_MitaBrokeLife"or"Location10_MitaInShadow"or"Mob_ChibiMita_Animation"or"Location17_MitaWalk"or"Location34_Communication"or"Mob_ChibiMita";
	private static void AutoDiscover(Behaviour native,int instanceId) {
		// Skips while discovering, for ids known to stay unregistered, and when nothing is
		// registered. At most one pass runs per frame.
		if(discovering||unknownComponents.Contains(instanceId)||lastDiscoveryFrame==Time.frameCount||discoveries.Count==0)return;
		string scene=native.gameObject.scene.name;
		var active=discoveries.Values.Where(x=>x.Scene==scene).ToArray();
		if(active.Length==0)return;
		lastDiscoveryFrame=Time.frameCount;discovering=true;
		try{
			foreach(Discovery f in active) {
				// A throwing refresh is counted, and the remaining refreshes still run.
				try{f.Refresh();}catch{DiscoveryFailures++;}
			}
			if(!guards.ContainsKey(instanceId)) {
				// Remember components that stayed unregistered; the set is cleared
				// when it grows large or when the last discovery is removed.
				if(unknownComponents.Count>=4096)unknownComponents.Clear();
				unknownComponents.Add(instanceId);
			}
		}finally{discovering=false;}
	}
	/// <summary>
	/// Returning false with __result set to true skips MoveNext but reports the coroutine as still
	/// running. The coroutine stays alive without advancing and is tried again on the next tick.
	/// </summary>
	private static bool CoroutinePrefix(Il2CppSystem.Object __instance,MethodBase __originalMethod,ref bool __result) {
		if(__originalMethod.DeclaringType is null||
		   !iteratorOwners.TryGetValue(__originalMethod.DeclaringType,out PropertyInfo? ownerProperty))return true;
		object? owner=ownerProperty.GetValue(__instance);
		if(owner is not MitaEvent native||!native)return true;
		bool hasHostPolicy=hostModes.TryGetValue(native.GetInstanceID(),out Func<bool>? hostSource);
		// With no registered host-mode source the event counts as host, unless the discovery check
		// below marks it as a guest.
		bool host=!hasHostPolicy||hostSource!();
		if(!hasHostPolicy&&discoveries.Values.Any(x=>x.Scene==native.gameObject.scene.name&&!x.IsHost())) {
			// An unregistered event in a scene discovered by a guest is treated
			// as a guest-side coroutine.
			hasHostPolicy=true;host=false;
		}
		Type stateType=__originalMethod.DeclaringType;
		// A missing or non-int state reads as -1. On a guest, an approved replay lets only state 0
		// through. For example, a registered guest with replay on runs state 0 and pauses state 1.
		int state=iteratorStates.TryGetValue(stateType,out PropertyInfo? stateProperty)&&stateProperty.GetValue(__instance) is int value?value:-1;
		if(!MitaAuthorityPolicy.PauseStoryCoroutine(hasHostPolicy,host,GuestReplayScope.AllowsGuestReplay,state))return true;
		PausedCoroutineTicks++;__result=true;return false;
	}
	private sealed record Discovery(string Scene,Action Refresh,Func<bool> IsHost);
	private sealed class EncounterScope:IDisposable {
		private bool disposed;
		/// <summary>
		/// The field initializers capture the current thread-static pair before the constructor
		/// overwrites it. Dispose restores them once and ignores repeat calls.
		/// </summary>
		private readonly int previousId=permittedComponentId;
		private readonly string? previousMethod=permittedMethod;
		internal EncounterScope(int componentId,string method) {
			permittedComponentId=componentId;permittedMethod=method;
		}
		public void Dispose() {
			if(disposed)return;disposed=true;
			permittedComponentId=previousId;permittedMethod=previousMethod;
		}
	}
}
