/*
 * Stores client connection, session and scene preferences as indented JSON in a MimeZa folder
 * under the BepInEx config path. Load creates the folder and falls back to defaults when the file
 * is missing, unreadable or deserializes to null. Save clamps tick rate and player count, then
 * writes a temporary file and moves it over the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MimeZa.Client;

/// <summary>
/// One saved server entry, with its own address, port and certificate pin, kept in the Servers
/// list.
/// </summary>
public sealed record SavedServer(string Name, string Address, int Port, string CertificatePin);

public sealed class ClientSettings
{
    public string Address { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 7777;
    public string CertificatePin { get; set; } = "";
    public string PlayerName { get; set; } = "Player";
    public int TickRate { get; set; } = 20;
    public bool AutoReconnect { get; set; } = true;
    public bool AutoConnect { get; set; }
    public bool ListenOnLan { get; set; }
    public string EnabledDoorScenes { get; set; } = "";
    public string EnabledMitaScenes { get; set; } = "";
    public string SessionName { get; set; } = "Private MiSide";
    public int MaxPlayers { get; set; } = 4;
    public string ServerExecutable { get; set; } = "";
    public List<SavedServer> Servers { get; set; } = new();
    public static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "MimeZa");
    public static string SettingsPath => Path.Combine(Folder, "client.json");

    public static ClientSettings Load()
    {
        Directory.CreateDirectory(Folder);
        // A read or parse failure is logged as a warning and falls through to defaults, so a
        // corrupt file does not stop loading.
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch (Exception ex) { Plugin.Logger.LogWarning($"Client settings unreadable: {ex.Message}"); }
        return new();
    }

    public void Save()
    {
        // Clamping happens only here, so loaded values can be out of range until the next Save;
        // for example, a TickRate of 50 is saved as 30.
        TickRate = Math.Clamp(TickRate, 10, 30);
        MaxPlayers = Math.Clamp(MaxPlayers, 2, 4);
        Directory.CreateDirectory(Folder);
        // Writing the .tmp file first and then moving it means an interrupted write never leaves a
        // half-written client.json in place.
        var tempPath = SettingsPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPath, SettingsPath, overwrite: true);
    }
}
