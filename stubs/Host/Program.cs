// Stands in for the game process with its plug-in loader: lays out the game folder, loads the plug-in, runs the player loop in real time and takes commands on standard input.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using StandInHost;
using UnityEngine;
using UnityEngine.SceneManagement;

if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project stubs/Host -- FOLDER"); return 2; }
var root = Path.GetFullPath(args[0]);
var data = Path.Combine(root, "MiSideFull_Data");
// Only missing files are written: a folder whose build files differ stays as it is, for the plug-in to refuse.
Place(Path.Combine(root, "GameAssembly.dll"), "placeholder binary of the stand-in game build\n");
Place(Path.Combine(data, "il2cpp_data", "Metadata", "global-metadata.dat"), "placeholder metadata of the stand-in game build\n");
var config = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config")).FullName;
var persistent = Directory.CreateDirectory(Path.Combine(root, "persistent")).FullName;
StandInPlayerLoop.SetLoaderPaths(root, config);
StandInPlayerLoop.SetPersistentDataPath(persistent);
Scenes.Install();

// As the loader does: each BasePlugin with [BepInPlugin] in the plug-in assembly is created and loaded, before the first scene.
var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MimeZa.dll"));
foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BasePlugin))))
    if (type.GetCustomAttribute<BepInPlugin>() is { } info)
    {
        Console.WriteLine($"Loading [{info.Name} {info.Version}]");
        ((BasePlugin)Activator.CreateInstance(type)!).Load();
    }
SceneManager.LoadScene(Scenes.First);
new Shell().Run();
return 0;

static void Place(string path, string text)
{
    if (File.Exists(path)) return;
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, text);
}
