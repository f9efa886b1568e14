namespace MimeZa.GameIntegration;

// How a replayed board move meets the local board: apply it, it is already there, wait, or refuse it.
public enum NovellaMoveDisposition { Apply, AlreadyApplied, Wait, Reject }
