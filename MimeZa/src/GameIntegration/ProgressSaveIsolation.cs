/*
 * Redirects the game's save and load calls into a per-profile folder under the persistent data
 * path for as long as one instance is alive, using Harmony prefixes that rewrite the key or path
 * argument before the original runs. The static active field lets the static hook methods find the
 * instance, so only one scope may exist at a time. On a guest, writes and deletes are skipped
 * unless a restore or a guest replay is under way. On the host, each write or delete raises
 * FileChanged with the file's new text. Capture and Restore snapshot or replace the whole folder,
 * ApplyFile applies one change, and Dispose removes the hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using System.Text.RegularExpressions;

namespace MimeZa.GameIntegration;

public static class SavePathPolicy
{
    private static bool Reserved(string value) =>
        // Windows treats these exact device names as unsafe even with an extension.
        Regex.IsMatch(value.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A null value becomes an empty string and fails the pattern, so Reserved never sees null;
    /// "Lpt1" passes the pattern but is rejected as reserved.
    /// </summary>
    public static bool ValidProfile(string? value) => Regex.IsMatch(value ?? "", "^[a-zA-Z0-9_-]{1,40}$") && !Reserved(value!);
    public static string EncodeKey(string path)
    {
        // Separators, colons, control characters and dot names are refused so that the key can
        // only ever be a single file name inside the profile folder.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 256 || path.Any(char.IsControl) || path.Contains('/') || path.Contains('\\') || path.Contains(':') || path is "." or "..") throw new ArgumentException("Invalid native save key.");
        // Percent-encoding makes the key usable as a file name, for example "slot 1.txt" becomes
        // "slot%201.txt".
        var encoded = Uri.EscapeDataString(path);
        // The encoded form is checked again because Windows drops a trailing dot from file names,
        // and encoding can make a name longer.
        if (encoded.Length > 240 || Reserved(encoded) || encoded.EndsWith('.')) throw new ArgumentException("Unsupported native save key.");
        return encoded;
    }
}

public sealed class ProgressSaveIsolation : IDisposable
{
    /// <summary>
    /// Shared with the static hooks; while it is null, every hook lets the original call run
    /// unchanged.
    /// </summary>
    private static ProgressSaveIsolation? active;
    private readonly Harmony patches = new("dev.selveto.miside.coop.progress");
    private readonly string prefix;
    private readonly bool host;
    /// <summary>
    /// Set only during Restore, so that its writes are neither blocked nor reported through
    /// FileChanged.
    /// </summary>
    private bool restoring;
    public string DirectoryPath { get; }
    /// <summary>
    /// Receives the decoded key and the file's new text, or null when the file no longer exists.
    /// </summary>
    public event Action<string, string?>? FileChanged;

    public ProgressSaveIsolation(string profile, bool host)
    {
        if (!SavePathPolicy.ValidProfile(profile)) throw new ArgumentException("Invalid multiplayer profile.");
        if (active is not null) throw new InvalidOperationException("A native save scope is already active.");
        this.host = host;
        // Route passes through any key that already starts with this prefix, so a call that was
        // redirected once is not rewritten a second time.
        prefix = "../MimeZa/multiplayer/native/" + profile + "/";
        DirectoryPath = Path.GetFullPath(Path.Combine(Application.persistentDataPath, "MimeZa", "multiplayer", "native", profile));
        Directory.CreateDirectory(DirectoryPath);
        active = this;
        try
        {
            foreach (var name in new[] { "SaveData", "DeleteData", "LoadData", "LoadDataInt", "LoadDataStringExists", "ExistsData" })
            {
                // Single throws if the name is missing or overloaded, and the catch below then
                // undoes every patch applied so far.
                var method = typeof(GlobalAM).GetMethods().Single(m => m.Name == name);
                if (!NativePatchSafety.IsSafe(method)) throw new InvalidOperationException("Native save hook is not unique in the supported game build: " + name);
                patches.Patch(method, prefix: new HarmonyMethod(typeof(ProgressSaveIsolation), nameof(Route)), postfix: name is "SaveData" or "DeleteData" ? new HarmonyMethod(typeof(ProgressSaveIsolation), nameof(Changed)) : null);
            }
            var direct = typeof(GlobalAM).GetMethod(nameof(GlobalAM.SaveFile))!;
            if (!NativePatchSafety.IsSafe(direct)) throw new InvalidOperationException("Native direct save hook is not unique in this game build.");
            patches.Patch(direct, prefix: new HarmonyMethod(typeof(ProgressSaveIsolation), nameof(RouteDirect)), postfix: new HarmonyMethod(typeof(ProgressSaveIsolation), nameof(Changed)));
        }
        catch
        {
            // Clearing active and unpatching before the rethrow leaves the game unhooked after a
            // failed constructor.
            active = null;
            patches.UnpatchAll(patches.Id);
            throw;
        }
    }

    private static bool RouteDirect(ref string __0, ref string? __state)
    {
        var isolation = active;
        if (isolation is null) return true;
        // An absolute path such as <persistent>/Save/slot1.txt becomes "slot1.txt" and is
        // redirected to DirectoryPath/slot1.txt.
        var root = Path.GetFullPath(Path.Combine(Application.persistentDataPath, "Save")) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(__0);
        // Paths outside the Save folder leave __state null, so the Changed postfix ignores them.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
        var relative = full[root.Length..];
        var encoded = SavePathPolicy.EncodeKey(relative);
        __state = relative;
        __0 = Path.Combine(isolation.DirectoryPath, encoded);
        // Returning false skips the original write, which is how guest writes are suppressed.
        return isolation.host || isolation.restoring || GuestReplayScope.AllowsGuestReplay;
    }

    private static bool Route(MethodBase __originalMethod, ref string __0, ref string? __state)
    {
        var isolation = active; if (isolation is null) return true;
        if (__0.StartsWith(isolation.prefix, StringComparison.Ordinal)) return true;
        var key = __0;
        var encoded = SavePathPolicy.EncodeKey(key);
        __state = key;
        __0 = isolation.prefix + encoded;
        // Reads always run; only SaveData and DeleteData are blocked for guests.
        return isolation.host || isolation.restoring || GuestReplayScope.AllowsGuestReplay || __originalMethod.Name is not ("SaveData" or "DeleteData");
    }

    private static void Changed(MethodBase __originalMethod, string? __state)
    {
        var isolation = active; if (isolation is null || !isolation.host || isolation.restoring || __state is null) return;
        var path = Path.Combine(isolation.DirectoryPath, SavePathPolicy.EncodeKey(__state));
        // Runs after the original call, so a deleted file is reported with null text.
        isolation.FileChanged?.Invoke(__state, File.Exists(path) ? File.ReadAllText(path) : null);
    }

    public Dictionary<string, string> Capture()
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFiles(DirectoryPath))
        {
            if (path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            // File names are decoded back to keys, and the EncodeKey call throws if a name on disk
            // is not a valid key.
            var file = Uri.UnescapeDataString(Path.GetFileName(path)); SavePathPolicy.EncodeKey(file);
            var text = File.ReadAllText(path);
            if (text.Length > 8192) throw new InvalidDataException("Native checkpoint file budget exceeded.");
            files.Add(file, text);
        }
        // The count is checked only after every file has been read.
        if (files.Count > 128) throw new InvalidDataException("Native checkpoint file count exceeded.");
        return files;
    }

    public void Restore(IReadOnlyDictionary<string, string> files)
    {
        if (files.Count > 128) throw new InvalidDataException("Invalid native checkpoint file count.");
        // Keys are stored in encoded form so that they match the names of the files on disk.
        var expected = new Dictionary<string, string>();
        foreach (var kv in files)
        { var encoded = SavePathPolicy.EncodeKey(kv.Key); if (kv.Value.Length > 8192) throw new InvalidDataException("Native checkpoint file too large."); expected.Add(encoded, kv.Value); }
        restoring = true;
        try
        {
            // Files that are not in the snapshot are deleted, including any leftover .tmp files.
            foreach (var existing in Directory.EnumerateFiles(DirectoryPath))
                if (!expected.ContainsKey(Path.GetFileName(existing))) File.Delete(existing);
            foreach (var kv in expected)
            {
                var path = Path.Combine(DirectoryPath, kv.Key);
                // Each file is written to a .tmp file and then moved over the target, so the
                // target is never left half-written.
                File.WriteAllText(path + ".tmp", kv.Value);
                File.Move(path + ".tmp", path, true);
            }
        }
        finally { restoring = false; }
    }

    public void ApplyFile(string key, string? text)
    {
        var encoded = SavePathPolicy.EncodeKey(key);
        if (text?.Length > 8192) throw new InvalidDataException("Native file too large.");
        var path = Path.Combine(DirectoryPath, encoded);
        // Null text means the file is deleted.
        if (text is null) { if (File.Exists(path)) File.Delete(path); return; }
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }

    public void Dispose()
    {
        // Only the active instance removes the hooks, so a second Dispose does nothing.
        if (active == this) { active = null; patches.UnpatchAll(patches.Id); }
    }
}
