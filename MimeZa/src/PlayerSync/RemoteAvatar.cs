/*
 * Builds a display-only copy of the local player's character rig for a remote player and drives it
 * from received snapshots. The constructor clones the animPerson transform hierarchy and
 * re-creates each skinned mesh whose bones all map into the clone. It then adds an Animator that
 * shares the source avatar and controller. Accept stores the target pose, snaps to it on the first
 * or a distant update, and plays animation states per layer. Tick eases position and yaw toward
 * the target each frame, and Dispose destroys the clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MimeZa.Networking;

namespace MimeZa.PlayerSync;

public sealed class RemoteAvatar : IDisposable
{
    private readonly GameObject _root;
    private readonly Animator _animator;
    /// <summary>
    /// Holds the state hash last played on each layer index, so an unchanged state is not played
    /// again.
    /// </summary>
    private readonly int[] _states = new int[4];
    private Vector3 _target;
    private float _yaw;
    private bool _first = true;
    public string Name { get; private set; } = "";
    public Vector3 LabelPosition => _root.transform.position + Vector3.up * 1.9f;
    public int MeshCount { get; }
    public bool Alive => _root;

    public RemoteAvatar(PlayerMove source, string playerId)
    {
        if (!source.animPerson || !source.animPerson.runtimeAnimatorController)
            throw new InvalidOperationException("Installed player rig has no Animator controller.");
        _root = new("PrinoTia_Remote_" + playerId);
        // The root is built inactive and turned on only after the Animator is configured. If any
        // step throws, the catch destroys the root and rethrows.
        _root.SetActive(false);
        try
        {
            var sourceRoot = source.animPerson.transform;
            // This maps the instance ID of each source transform to its copy, and is used to remap
            // mesh holders and bones.
            var nodes = new Dictionary<int, Transform>();
            var copiedRoot = CopyTransforms(sourceRoot, _root.transform, nodes);
            // The copied rig sits under the root with the same offset the source rig has from the
            // player transform.
            copiedRoot.localPosition = source.transform.InverseTransformPoint(sourceRoot.position);
            copiedRoot.localRotation = Quaternion.Inverse(source.transform.rotation) * sourceRoot.rotation;
            foreach (var mesh in sourceRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // A mesh is skipped if it has no shared mesh or its holder lies outside the copied
                // hierarchy.
                if (!mesh.sharedMesh || !nodes.TryGetValue(mesh.transform.GetInstanceID(), out var holder)) continue;
                var bones = mesh.bones.Select(bone => bone && nodes.TryGetValue(bone.GetInstanceID(), out var found) ? found : null).ToArray();
                // If any bone is missing or lies outside the copy, the whole mesh is skipped
                // rather than partly bound.
                if (bones.Any(bone => bone is null)) continue;
                var copy = holder.gameObject.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = mesh.sharedMesh;
                copy.sharedMaterials = mesh.sharedMaterials;
                copy.bones = bones!;
                if (mesh.rootBone && nodes.TryGetValue(mesh.rootBone.GetInstanceID(), out var copiedBone)) copy.rootBone = copiedBone;
                copy.localBounds = mesh.localBounds; copy.updateWhenOffscreen = true; copy.enabled = true;
                // Blend shape weights are copied once, at build time.
                for (var shape = 0; shape < mesh.sharedMesh.blendShapeCount; shape++) copy.SetBlendShapeWeight(shape, mesh.GetBlendShapeWeight(shape));
                MeshCount++;
            }
            // With no usable mesh the constructor throws, and the catch destroys the root.
            if (MeshCount == 0) throw new InvalidOperationException("Installed character rig had no safely reusable skinned meshes.");
            _animator = copiedRoot.gameObject.AddComponent<Animator>();
            _animator.avatar = source.animPerson.avatar;
            _animator.runtimeAnimatorController = source.animPerson.runtimeAnimatorController;
            // With root motion off, only Accept and Tick move the avatar. With events off,
            // animation events don't fire on the clone. AlwaysAnimate keeps the animation running
            // when the avatar is off screen.
            _animator.applyRootMotion = false; _animator.fireEvents = false; _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _root.SetActive(true);
        }
        catch { UnityEngine.Object.Destroy(_root); throw; }
    }

    private static Transform CopyTransforms(Transform original, Transform parent, Dictionary<int, Transform> nodes)
    {
        var value = new GameObject(original.name).transform;
        value.SetParent(parent, false);
        value.localPosition = original.localPosition; value.localRotation = original.localRotation; value.localScale = original.localScale;
        nodes[original.GetInstanceID()] = value;
        for (var i = 0; i < original.childCount; i++) CopyTransforms(original.GetChild(i), value, nodes);
        return value;
    }

    public void Accept(PlayerSnapshot player)
    {
        Name = player.Name; _target = new(player.Pose.X, player.Pose.Y, player.Pose.Z); _yaw = player.Pose.Yaw;
        // The avatar teleports on the first snapshot or when it is more than 8 units away;
        // otherwise Tick eases it toward the target.
        if (_first || Vector3.Distance(_root.transform.position, _target) > 8f)
        {
            _root.transform.position = _target; _root.transform.rotation = Quaternion.Euler(0, _yaw, 0); _first = false;
        }
        var layers = AnimationWire.Parse(player.Pose.Animation);
        // Received layers beyond the animator's layer count are ignored.
        for (var i = 0; i < Math.Min(layers.Length, _animator.layerCount); i++)
        {
            var layer = layers[i]; if (!GameIntegration.NativeAnimatorApi.HasState(_animator, i, layer.Hash)) continue;
            var current = _animator.GetCurrentAnimatorStateInfo(i);
            // A state is replayed only when its hash changes or the local normalized time drifts
            // more than 0.25 from the received time. For example, a local 1.4 against a received
            // 1.0 replays the state at 1.0.
            if (_states[i] != layer.Hash || Math.Abs(current.normalizedTime - layer.Time) > 0.25f)
            {
                _animator.Play(layer.Hash, i, layer.Time); _states[i] = layer.Hash;
            }
        }
    }

    public void Tick(float dt)
    {
        if (!_root) return;
        // This factor is independent of frame rate. At a dt of 1/60 it is 1 - e^-0.267, about
        // 0.234, so each frame covers about 23% of the remaining gap.
        var amount = 1 - Mathf.Exp(-16 * dt);
        _root.transform.position = Vector3.Lerp(_root.transform.position, _target, amount);
        // LerpAngle takes the shorter way around 360 degrees, so a turn from 350 to 10 degrees
        // passes through 0.
        _root.transform.rotation = Quaternion.Euler(0, Mathf.LerpAngle(_root.transform.eulerAngles.y, _yaw, amount), 0);
    }

    public void Dispose() { if (_root) UnityEngine.Object.Destroy(_root); }
}
