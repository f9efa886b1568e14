/*
 * Stateless rules that turn host, replay and visibility flags into dispatch decisions, transition
 * codes and length-bounded identifiers for native game events. MemberId builds its identifiers
 * through BoundedId.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MimeZa.GameIntegration;

public static class NativeEventRegistryPolicy {
	internal const int MaxIdLength = 512;
	private const float InteractionRange = 3f;
	private const float InteractionCooldown = 0.15f;

	public static bool ReplaysAppearance(string type, string member) =>
		type == "Location18_Mita" && member == "eventAppear";

	public static bool PrepareAppearance(bool activeSelf, bool activeInHierarchy,
		Action activateExactMita) {
		if (!activeSelf) {
			activateExactMita();
			return false;
		}
		return activeInHierarchy;
	}

	/// <summary>
	/// The first flag is false only for a known, unexcluded event with neither host nor replay set.
	/// The second is true only for a known, unexcluded host original at depth 0. The third is
	/// always false.
	/// </summary>
	public static NativeEventDispatch Event(bool host, bool replay, bool known, bool excluded, int depth) =>
		new((!known) || excluded || host || replay,
			known && !excluded && host && !replay && depth == 0,
			false);

	/// <summary>
	/// A non-host, non-replay click yields false, false, true. A host click at depth 0 yields true,
	/// true, false.
	/// </summary>
	public static NativeEventDispatch Click(bool host, bool replay, int depth) =>
		new(host || replay, host && !replay && depth == 0, !host && !replay);

	/// <summary>
	/// When the combined string exceeds 512 characters, only the identity is hashed as UTF-8
	/// SHA-256 hex. This keeps the prefix readable.
	/// </summary>
	public static string BoundedId(string prefix, string identity) {
		var value = prefix + identity;
		return value.Length > MaxIdLength
			? prefix + "sha256:" + Convert.ToHexString(
				SHA256.HashData(Encoding.UTF8.GetBytes(identity)))
			: value;
	}

	/// <summary>
	/// Squared distance is compared with 9 to avoid a square root. For example, now 1.0 and last
	/// 0.9 give 0.1, which is below the 0.15 cooldown and is rejected.
	/// </summary>
	public static bool Interaction(bool active, float distanceSquared, float now, float last) =>
		active && float.IsFinite(distanceSquared) && distanceSquared >= 0 &&
		distanceSquared <= InteractionRange * InteractionRange &&
		float.IsFinite(now) && now - last >= InteractionCooldown;

	/// <summary>
	/// Returns 1 when local-or-remote presence begins, -1 when it ends and 0 when it is unchanged.
	/// </summary>
	public static int TriggerTransition(bool wasInside, bool localInside, bool remoteInside) {
		var inside = localInside || remoteInside;
		return wasInside == inside ? 0 : wasInside ? -1 : 1;
	}

	/// <summary>
	/// Version 0 adds no suffix, so identity "a" and member "m" give "a/m". Version 2 gives
	/// "a/m@2".
	/// </summary>
	public static string MemberId(string prefix, string identity, string member, int version) =>
		BoundedId(prefix, identity + "/" + member + (version == 0 ? "" : "@" + version));

	public static bool TriggerWillMutate(string method, bool active, bool entered, bool exited) =>
		method switch {
			"TargetEnter" or "OnTriggerEnter" => !active && !entered,
			"TargetExit" => active && !exited,
			_ => false
		};

	public static bool HasCallbacks(int persistent, int runtime) => persistent > 0 || runtime > 0;

	public static bool LocalVisibilityPair(bool oneTime, bool destroyEnter,
		VisibilityCallbackBinding enter, VisibilityCallbackBinding exit) =>
		!oneTime && !destroyEnter &&
		enter.Persistent == 1 && exit.Persistent == 1 &&
		enter.Runtime == 0 && exit.Runtime == 0 &&
		enter.Method == "SetActive" && exit.Method == "SetActive" &&
		enter.BoolMode && exit.BoolMode &&
		enter.TargetId != 0 && enter.TargetId == exit.TargetId &&
		enter.DedicatedCamera && exit.DedicatedCamera;

	public static bool RunVisibilityUpdate(bool host, bool approvedReplay, bool localPresentation) =>
		host || approvedReplay || localPresentation;

	/// <summary>
	/// A one-time trigger marks the replayed side as used. Entering zeroes the visible time, and
	/// the start time always resets to 0.
	/// </summary>
	public static VisibilityReplayState ReplayVisibility(bool entering, bool oneTime,
		bool enterUsed, bool exitUsed, float visibleTime) => new(
			enterUsed || (entering && oneTime),
			exitUsed || (!entering && oneTime),
			entering ? 0 : visibleTime,
			0);

	public static bool VisibilityHasStateEffect(bool entering, bool oneTime, bool destroyEnter) =>
		oneTime || (entering && destroyEnter);

	public static bool PresentationCameraHelper(string type) =>
		type is "Colorful.AnalogTV" or "Colorful.Glitch" or
			"UnityEngine.Rendering.PostProcessing.PostProcessLayer" or
			"UnityEngine.Rendering.Universal.UniversalAdditionalCameraData" or
			"UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData";
}

public readonly record struct VisibilityReplayState(bool EnterUsed, bool ExitUsed, float VisibleTime, float StartTime);
