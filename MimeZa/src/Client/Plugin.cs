/*
 * BepInEx entry point that hashes the game's native binary and its metadata file, and adds the
 * co-op runtime component only when both hashes are accepted. A mismatch or any error while
 * hashing logs a warning and leaves the mod inactive.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace MimeZa.Client;

[BepInPlugin("dev.selveto.miside.coop", "Vamp MiSide Co-op", "0.3.0")]
public sealed class Plugin : BasePlugin {
    /// <summary>
    /// Set at the start of Load; null before that.
    /// </summary>
    internal static new ManualLogSource Logger = null!;

    public override void Load() {
        Logger = Log;
        try {
            var binary = SupportedBuild.Hash(Path.Combine(Paths.GameRootPath, "GameAssembly.dll"));
            var metadata = SupportedBuild.Hash(Path.Combine(Paths.GameRootPath, "MiSideFull_Data", "il2cpp_data",
                "Metadata", "global-metadata.dat"));
            if (!SupportedBuild.Accept(binary, metadata)) {
                Log.LogWarning("This game build differs from inspected MiSide 0.93L. Co-op integration is disabled; regenerate and verify adapters before enabling a new build.");
                return;
            }
        } catch (Exception e) {
            Log.LogWarning("Game build verification failed; co-op integration disabled: " + e.Message);
            return;
        }
        Activate();
    }

    /// <summary>
    /// NoInlining keeps the CoopRuntime reference in its own method, which runs only after
    /// verification passes.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Activate() {
        AddComponent<CoopRuntime>();
        Log.LogInfo("Vamp MiSide Co-op loaded. F8 opens multiplayer; F9 writes a local scene inspection.");
    }
}
