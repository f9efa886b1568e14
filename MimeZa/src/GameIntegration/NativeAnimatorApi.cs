using UnityEngine;
using UnityEngine.AI;

namespace MimeZa.GameIntegration;

// The animator and agent queries the adapters make on the game's objects, kept in one place so the
// native surface they rely on stays small and visible.
public static class NativeAnimatorApi {
    public static bool IsInitialized(Animator animator) => animator.isInitialized;
    public static bool HasState(Animator animator, int layer, int stateHash) => animator.HasState(layer, stateHash);
    public static bool GetBool(Animator animator, int hash) => animator.GetBool(hash);
    public static bool IsOnNavMesh(NavMeshAgent agent) => agent.isOnNavMesh;
    public static bool ApplyRootMotion(Animator animator) => animator.applyRootMotion;
}
