namespace MimeZa.Client;

// What a reconnect needs to repeat the same join.
public sealed record ConnectionTarget(ConnectionEndpoint Endpoint, string Name, string Password, string? HostKey);
