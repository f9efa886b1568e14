/*
 * Identifies a server by address, port, certificate pin and host role, and holds one resume
 * credential that is handed back only for an endpoint matching the one it was stored with.
 */
namespace MimeZa.Client;

public sealed record ConnectionEndpoint(string Address, int Port, string Pin, bool AsHost) {
    /// <summary>
    /// Address and pin compare case-insensitively, and colons are stripped from pins first, so
    /// "AB:CD" matches "abcd".
    /// </summary>
    public bool SameServer(ConnectionEndpoint other) => Port == other.Port && AsHost == other.AsHost &&
        string.Equals(Address, other.Address, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Pin.Replace(":", ""), other.Pin.Replace(":", ""), StringComparison.OrdinalIgnoreCase);
}

public sealed class ResumeSession {
    private ConnectionEndpoint? endpoint;
    private string token = "";

    /// <summary>
    /// Empty when nothing is stored or the target is a different server.
    /// </summary>
    public string For(ConnectionEndpoint target) => endpoint?.SameServer(target) == true ? token : "";
    public void Remember(ConnectionEndpoint target, string credential) { endpoint = target; token = credential; }
    public void Clear() { endpoint = null; token = ""; }
}
