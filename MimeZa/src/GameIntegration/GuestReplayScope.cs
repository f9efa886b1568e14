namespace MimeZa.GameIntegration;

/// <summary>
/// Explicit thread-local approval for replaying host state into remote guest
/// presentation.
/// </summary>
public sealed class GuestReplayScope:IDisposable {
	[ThreadStatic] private static int depth;
	private bool disposed;
	public static bool AllowsGuestReplay=>depth>0;
	public GuestReplayScope()=>depth++;
	/// <summary>
	/// Dispose lowers the depth only once per scope; depth is thread-local, so replay on one thread
	/// does not open it on another.
	/// </summary>
	public void Dispose() { if(!disposed) { disposed=true;depth--; } }
}
