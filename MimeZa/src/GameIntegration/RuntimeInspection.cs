/*
 * Writes an indented JSON snapshot of the loaded game state to one file per scene under Folder.
 * The snapshot holds the build scene list, a PlayerMove found by FindObjectOfType with its skinned
 * meshes and movement flags, and all ObjectDoor, MitaPerson and ObjectInteractive objects,
 * including inactive ones. It also lists each root object of the active scene with the type names
 * of its components. Objects are identified by HierarchyPath strings, and positions are stored as
 * three-element arrays built by Point.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using MimeZa.Client;

namespace MimeZa.GameIntegration;

public static class RuntimeInspection
{
    /// <summary>
    /// Snapshots go under the BepInEx config folder, in MimeZa/inspection.
    /// </summary>
    internal static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "MimeZa", "inspection");

    public static void Write(string scene)
    {
        Directory.CreateDirectory(Folder);
        var player = UnityEngine.Object.FindObjectOfType<PlayerMove>();
        // Holds the scene path for each build index from 0 to sceneCountInBuildSettings minus 1.
        var build = Enumerable.Range(0, SceneManager.sceneCountInBuildSettings).Select(SceneUtility.GetScenePathByBuildIndex).ToArray();
        var value = new
        {
            Time = DateTime.UtcNow, Scene = scene, VersionPin = Application.unityVersion, BuildScenes = build,
            Player = player ? new
            {
                Path = HierarchyPath(player.transform), Position = Point(player.transform.position), Root = player.animPerson ? HierarchyPath(player.animPerson.transform) : "",
                Meshes = player.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(mesh => new
                {
                    Path = HierarchyPath(mesh.transform), mesh.enabled, mesh.gameObject.activeSelf, mesh.bones.Length,
                    Mesh = mesh.sharedMesh?.name, Root = mesh.rootBone ? HierarchyPath(mesh.rootBone) : ""
                }).ToArray(),
                Layers = player.animPerson ? player.animPerson.layerCount : 0,
                player.dontMove, player.sit, player.needRun, player.animationRun
            } : null,
            Doors = UnityEngine.Object.FindObjectsOfType<ObjectDoor>(true).Select(d => new
            {
                Path = HierarchyPath(d.transform), d.open, d.lockDoor, d.angleNow, Position = Point(d.transform.position)
            }).ToArray(),
            Mitas = UnityEngine.Object.FindObjectsOfType<MitaPerson>(true).Select(m => new
            {
                Path = HierarchyPath(m.transform), m.enabled, Position = Point(m.transform.position)
            }).ToArray(),
            Interactives = UnityEngine.Object.FindObjectsOfType<ObjectInteractive>(true).Select(i => new
            {
                Path = HierarchyPath(i.transform), i.active, i.destroyComponent, i.destroyObjectInteractive, i.deactiveObject
            }).ToArray(),
            ActiveRoots = SceneManager.GetActiveScene().GetRootGameObjects().Select(g => new
            {
                g.name, Components = g.GetComponents<Component>().Select(c => c?.GetIl2CppType().FullName).ToArray()
            }).ToArray()
        };
        // Every character that is invalid in a file name becomes '_'; for example, "A/B" is
        // written as "A_B.json". Taking a snapshot of the same scene again overwrites the earlier
        // file.
        var safe = string.Concat(scene.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        File.WriteAllText(Path.Combine(Folder, safe + ".json"), JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        Plugin.Logger.LogInfo($"Inspected {scene}: player={player != null}, {value.Doors.Length} doors, {value.Mitas.Length} Mita actors; {build.Length} build scenes.");
    }

    internal static float[] Point(Vector3 p) => new[] { p.x, p.y, p.z };
    public static string HierarchyPath(Transform? transform)
    {
        // The walk goes from the transform up to the root, pushing each name with its sibling
        // index. Because the stack enumerates newest first, the join puts the root first, as in
        // "Scene/World[0]/Door[2]".
        var ancestors = new Stack<string>();
        for (var current = transform; current != null; current = current.parent)
            ancestors.Push(current.name + "[" + current.GetSiblingIndex() + "]");
        // The transform must not be null: with a null argument the loop adds nothing and this
        // dereference throws.
        return transform!.gameObject.scene.name + "/" + string.Join("/", ancestors);
    }
}
