namespace MimeZa.GameIntegration;

/// <summary>
/// Pure ownership decisions. A guest runs a player consequence only for a
/// host-approved encounter; on the host, consequences aimed at another peer
/// are forwarded to that peer.
/// </summary>
public static class MitaAuthorityPolicy {
	/// <summary>
	/// Zero on either side means not yet known, so the binding waits instead of failing; 5 and 5 is
	/// Ready, 5 and 7 is Invalid.
	/// </summary>
	public static MitaNativeBinding AnimatorBinding(int cached,int expected)=>
		cached==0||expected==0?MitaNativeBinding.Waiting:cached==expected?MitaNativeBinding.Ready:MitaNativeBinding.Invalid;

	/// <summary>Prefer the pinned victim, then the selected one, then the local peer.</summary>
	public static string ResolveEncounterTarget(string? pinned,string? selected,string local)=>
		!string.IsNullOrEmpty(pinned)?pinned:!string.IsNullOrEmpty(selected)?selected:local;

	/// <summary>
	/// Pauses only registered guest coroutines; an approved replay still lets a coroutine past its
	/// first step, state 0, and pauses it afterwards.
	/// </summary>
	public static bool PauseStoryCoroutine(bool registered,bool host,
		bool approvedReplay=false,int state=-1)=>registered&&!host&&
		(!approvedReplay||state!=0);

	public static MitaNativeDecision Decide(bool host,bool approvedReplay,string controllerType,string method,
		string targetPeerId,string localPeerId,bool approvedEncounter=false) {
		if(!host) {
			if(IsPlayerConsequence(controllerType,method)) {
				// On a guest a player consequence runs only once the host has
				// approved the encounter.
				return approvedEncounter ? MitaNativeDecision.Run
					:MitaNativeDecision.Suppress;
			}
			// Drop and finish of an approved encounter also run on the guest.
			if(approvedEncounter&&IsLifecycleMethod(controllerType,method))
				return MitaNativeDecision.Run;
			// Everything else runs only while a host replay is approved.
			return approvedReplay?MitaNativeDecision.Run:MitaNativeDecision.Suppress;
		}
		// The host forwards a consequence only when a different peer is named; an empty target
		// runs it locally.
		bool forwardRemote=!string.IsNullOrEmpty(targetPeerId)&&targetPeerId!=localPeerId&&
			IsPlayerConsequence(controllerType,method);
		return forwardRemote ? MitaNativeDecision.ForwardRemote
			: MitaNativeDecision.Run;
	}

	/// <summary>The native methods which can end a player or install that ending.</summary>
	public static bool IsPlayerConsequence(string controllerType,string method) =>
		controllerType=="Location6_MitaKiller"&&method is"Kill"or"PlayerLose"or"CancelPlayerLose"
		|| controllerType=="Location8_MitaBrokeLife"&&method is"MolestStart"or"MolestOneTime"or"MolestPlayerDrop"or"MolestFinish"
		|| controllerType=="Location34_Communication"&&method is"MitaBlockPlayer"or"CancelBlockPlayer";

	/// <summary>The drop and finish steps of the grab controller.</summary>
	public static bool IsLifecycleMethod(string type,string method)=>
		type=="Location8_MitaBrokeLife"&&method is"MolestPlayerDrop"or"MolestFinish";

	public static bool IsNpcVisual(string type,string method)=>
		type=="Location8_MitaBrokeLife"&&
		method is"MolestVisualStart"or"MolestVisualOneTime"or"MolestVisualStop"or"MolestVisualFinish";

	/// <summary>Timeline callbacks allowed on release, or for the next simple clip otherwise.</summary>
	public static bool IsNpcTimelineCallback(bool release,string type,string method)=>
		release
			? type=="Location8_MitaBrokeLife"&&method=="MolestFinish"
				|| type=="Animator_FunctionsOverride"&&method is"AnimationClipSimple"or"AnimationClipWalk"
			: type=="Animator_FunctionsOverride"&&method=="AnimationClipSimpleNext";

	/// <summary>Native methods that an approved root method may call in turn.</summary>
	public static bool ApprovedNested(string root,string method)=>
		root==method||root=="Kill"&&method=="PlayerLose"||
		root=="MolestOneTime"&&method=="MolestStart"||
		root=="MolestPlayerDrop"&&method=="MolestFinish";

	public static string LifecycleAction(string controllerId,string method) {
		// An empty, whitespace, control-character or over 440 character id is rejected, as is any
		// method other than drop or finish.
		if(string.IsNullOrWhiteSpace(controllerId)||controllerId.Length>440||
		   controllerId.Any(char.IsControl))throw new ArgumentException("Invalid native controller identity.");
		return controllerId +(method is "MolestPlayerDrop" ?":lifecycle:drop"
			: method=="MolestFinish"?":lifecycle:finish":
			throw new ArgumentException("Unknown native lifecycle action."));
	}
}

/// <summary>Host state for one authorized MitaEvent controller pair.</summary>
public sealed class MitaEncounterLease {
	public string? Victim { get; private set; }
	public string Phase { get; private set; } = "";
	public float StartedAt { get; private set; }
	public float ExpiresAt { get; private set; }
	private float nextRequest;
	private float finishAfter;
	/// <summary>
	/// Only a grab between its start and its expiry counts; a non-finite time is never active.
	/// </summary>
	public bool ActiveGrab(float now)=>Phase=="grab"&&float.IsFinite(now)&&now>=StartedAt&&now<=ExpiresAt;
	/// <summary>Admit the native HandTouchController/WarningLocation two-step.</summary>
	public bool BeginWarning(string victim,float now,float nativeTimer) {
		// The warning is admitted only once the native timer has run out, and never over a fatal
		// phase.
		if(!Valid(victim,now)||!float.IsFinite(nativeTimer)||nativeTimer>0||Phase=="fatal")return false;
		Victim=victim;Phase="warning";StartedAt=now;ExpiresAt=now+120f;return true;
	}
	public bool BeginFatal(string victim,float now) {
		// A fatal phase cannot replace another victim's warning or grab, and cannot be entered
		// twice.
		if(!Valid(victim,now)||Phase=="fatal"||Victim!=null&&Victim!=victim)return false;
		Victim=victim;Phase="fatal";StartedAt=now;ExpiresAt=now+120f;return true;
	}
	public bool BeginGrab(string victim,float now,float finishSeconds=2f) {
		if(!Valid(victim,now)||ActiveGrab(now)||!float.IsFinite(finishSeconds)||finishSeconds<0||finishSeconds>120)return false;
		Victim=victim;Phase="grab";StartedAt=now;ExpiresAt=now+120f;nextRequest=now;
		// Finish is allowed no sooner than 0.1 s after the start, even for a requested duration of
		// 0.
		finishAfter=now+Math.Max(.1f,finishSeconds);
		return true;
	}
	public bool CanRequest(string caller,string method,float now) {
		if(!ActiveGrab(now)||Victim!=caller||method is not("MolestPlayerDrop"or"MolestFinish"))return false;
		// Drop waits 2 s after the start and finish waits for finishAfter; every request also
		// waits out the 0.25 s spacing after the last accepted one.
		return now>=(method=="MolestFinish"?finishAfter:StartedAt+2f)&&now>=nextRequest;
	}
	public bool TryRequest(string caller,string method,float now) {
		if(!CanRequest(caller,method,now))return false;
		nextRequest=now+.25f;return true;
	}
	public bool Matches(string caller)=>Victim!=null&&Victim==caller;
	public void Reset() {
		Victim=null;Phase="";ExpiresAt=nextRequest=finishAfter=StartedAt=0;
	}
	/// <summary>
	/// Times must lie in 0 to 1e8 so the additions of 120 s above keep enough float precision.
	/// </summary>
	private static bool Valid(string victim,float now)=>!string.IsNullOrWhiteSpace(victim)&&
		victim.Length<=128&&!victim.Any(char.IsControl)&&float.IsFinite(now)&&now>=0&&now<1e8f;
}
