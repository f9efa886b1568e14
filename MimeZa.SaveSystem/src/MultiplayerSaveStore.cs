/*
 * Stores multiplayer session snapshots as one JSON file per profile, wrapping each serialized
 * snapshot in an envelope that holds a version and a SHA-256 hex digest of its UTF-8 payload.
 * Saving writes a uniquely named temp file, flushes it to disk and then moves it into place. The
 * prior file is kept as a .bak only when it still validates. Loading tries the main file and falls
 * back to the backup. One semaphore serializes saves and loads on the same instance, and profile
 * names are checked before any path is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MimeZa.Networking;
namespace MimeZa.SaveSystem; public sealed class MultiplayerSaveStore { private readonly SemaphoreSlim gate=new(1,1); public string DirectoryPath { get; } public MultiplayerSaveStore(string rootDirectory)=>DirectoryPath=Path.Combine(Path.GetFullPath(rootDirectory),"MimeZa","multiplayer"); private string ProfilePath(string profile){ if(string.IsNullOrEmpty(profile)||profile.Length>64||profile.Any(c=>!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='-'||c=='_')))throw new ArgumentException("Profile must contain 1-64 ASCII letters, digits, hyphens or underscores.",nameof(profile)); string reserved=profile.ToUpperInvariant(); if(reserved is "CON" or "PRN" or "AUX" or "NUL" || (reserved.Length==4&&(reserved.StartsWith("COM",StringComparison.Ordinal)||reserved.StartsWith("LPT",StringComparison.Ordinal))&&reserved[3] is >='1'and<='9'))throw new ArgumentException("Profile cannot be a reserved Windows device name.",nameof(profile)); return Path.Combine(DirectoryPath,profile+".json"); }
 /// <summary>
 /// Sha256 holds uppercase hex from Convert.ToHexString, which is the form the read side compares
 /// byte for byte.
 /// </summary>
 private sealed record SaveEnvelope(int Version,string Payload,string Sha256);
 /// <summary>
 /// The size limit counts only the snapshot's UTF-8 bytes; the envelope adds the hash and JSON
 /// escaping, so the read-side limit is larger. An existing main file that fails validation is
 /// overwritten without becoming the .bak, so a corrupt file never displaces a good backup. The
 /// finally deletes the temp file when a later step throws or is cancelled; after a successful move
 /// or replace it no longer exists.
 /// </summary>
 public async Task SaveAsync(string profile,SessionSnapshot snapshot,CancellationToken ct=default){ string path=ProfilePath(profile), temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; await gate.WaitAsync(ct).ConfigureAwait(false); try{ Directory.CreateDirectory(DirectoryPath); string payload=JsonSerializer.Serialize(snapshot); byte[] bytes=Encoding.UTF8.GetBytes(payload); if(bytes.Length>1_248_576)throw new InvalidDataException("Save exceeds budget."); var envelope=new SaveEnvelope(1,payload,Convert.ToHexString(SHA256.HashData(bytes))); await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.Asynchronous|FileOptions.WriteThrough)){await JsonSerializer.SerializeAsync(output,envelope,cancellationToken:ct).ConfigureAwait(false);await output.FlushAsync(ct).ConfigureAwait(false);output.Flush(flushToDisk:true);} ct.ThrowIfCancellationRequested(); if(File.Exists(path)){ bool validExisting=false; try{await ReadValidatedAsync(path,ct).ConfigureAwait(false);validExisting=true;}catch(InvalidDataException){} if(validExisting)File.Replace(temp,path,path+".bak",ignoreMetadataErrors:true); else File.Move(temp,path,overwrite:true); } else File.Move(temp,path); } finally{ if(File.Exists(temp))File.Delete(temp); gate.Release(); } }
 /// <summary>
 /// Returns null only when neither file exists. An invalid main file is passed over, but errors
 /// from reading the backup reach the caller. The final throw happens when the main file is invalid
 /// and there is no backup.
 /// </summary>
 public async Task<SessionSnapshot?> LoadAsync(string profile,CancellationToken ct=default){ string path=ProfilePath(profile); await gate.WaitAsync(ct).ConfigureAwait(false); try{ if(!File.Exists(path)&&!File.Exists(path+".bak"))return null; if(File.Exists(path))try{return await ReadValidatedAsync(path,ct).ConfigureAwait(false);}catch(InvalidDataException){} if(File.Exists(path+".bak"))return await ReadValidatedAsync(path+".bak",ct).ConfigureAwait(false); throw new InvalidDataException("Multiplayer save is corrupt and no valid backup exists."); } finally{gate.Release();} }
 /// <summary>
 /// Files over 8,000,000 bytes are rejected before being read. A digest written in lowercase fails
 /// the comparison. JSON errors and event-state protocol errors are both rethrown as
 /// InvalidDataException, which is the type the load fallback catches.
 /// </summary>
 private static async Task<SessionSnapshot> ReadValidatedAsync(string path,CancellationToken ct){ if(new FileInfo(path).Length>8_000_000L)throw new InvalidDataException("Save exceeds budget."); try{var envelope=JsonSerializer.Deserialize<SaveEnvelope>(await File.ReadAllTextAsync(path,ct).ConfigureAwait(false)); if(envelope is null||envelope.Version!=1||envelope.Payload is null||envelope.Sha256 is null)throw new InvalidDataException("Unsupported or invalid save version."); string actual=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(envelope.Payload))); if(!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual),Encoding.ASCII.GetBytes(envelope.Sha256)))throw new InvalidDataException("Save checksum failed."); var snapshot=JsonSerializer.Deserialize<SessionSnapshot>(envelope.Payload); if(snapshot is null||snapshot.World is null||snapshot.Players is null||snapshot.Revision<0L)throw new InvalidDataException("Invalid checkpoint."); if(snapshot.EventState is not null){try{GameEventProtocol.ValidateBootstrap(snapshot.EventState);}catch(ProtocolException invalid){throw new InvalidDataException("Invalid event checkpoint.",invalid);}} return snapshot; } catch(JsonException corrupt){throw new InvalidDataException("Corrupt multiplayer save.",corrupt);} }
}
