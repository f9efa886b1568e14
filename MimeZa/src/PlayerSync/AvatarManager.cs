/*
 * Keeps one RemoteAvatar per connected remote player in the local scene, keyed by player id.
 * Accept reconciles this set with each snapshot: it disposes avatars whose players have left,
 * forgets failed ids for those players, then builds missing avatars from the local PlayerMove and
 * passes each its player snapshot. Tick advances every avatar, and Dispose removes them all and
 * resets the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeZa.Networking;

namespace MimeZa.PlayerSync;

/// <summary>Maintains one native character per remote player.</summary>
public sealed class AvatarManager : IDisposable {
    private readonly Dictionary<string, RemoteAvatar> _avatars = new();
    private readonly HashSet<string> _failed = new();
    public string Status { get; private set; } = "Waiting for other players";
    public IEnumerable<RemoteAvatar> Avatars => _avatars.Values;
    public int Count => _avatars.Count;

    public void Accept(SessionSnapshot snapshot,string localId,string scene,PlayerMove source) {
        // Only connected players other than the local one, and in the same scene, get avatars.
        PlayerSnapshot[] active=snapshot.Players.Where(p=>p.Connected&&p.PlayerId!=localId&&p.Pose.Scene==scene).ToArray();
        var live=new HashSet<string>(active.Select(p=>p.PlayerId));
        foreach(string id in _avatars.Keys.Where(id=>!live.Contains(id)).ToArray()) { _avatars[id].Dispose(); _avatars.Remove(id); }
        // A failed id has no avatar, so it is cleared apart from them, and retried once its player is back.
        _failed.RemoveWhere(id=>!live.Contains(id));
        if(_avatars.Count==0&&active.Length==0)Status="Waiting for other players";
        // Without a local controller and animator to copy, stale avatars are still removed but
        // none are created or updated.
        if(!source||!source.animPerson) return;
        foreach(var player in active) {
            // An avatar that is no longer alive is disposed so a new one is built in its place
            // below.
            if(_avatars.TryGetValue(player.PlayerId,out var old)&&!old.Alive) { old.Dispose(); _avatars.Remove(player.PlayerId); }
            if(!_avatars.TryGetValue(player.PlayerId,out var avatar)) {
                if(_failed.Contains(player.PlayerId))continue;
                try { avatar=new(source,player.PlayerId); _avatars.Add(player.PlayerId,avatar); }
                catch(Exception ex){_failed.Add(player.PlayerId);Status=ex.Message;MimeZa.Client.Plugin.Logger.LogWarning(ex.ToString());continue;}
            }
            avatar.Accept(player);
            Status=$"{_avatars.Count} installed-character avatars visible";
        }
    }
    public void Tick(float dt) { foreach(var avatar in _avatars.Values) avatar.Tick(dt); }
    public void Dispose() { foreach(var avatar in _avatars.Values) avatar.Dispose(); _avatars.Clear(); _failed.Clear(); Status="Waiting for other players"; }
}
