namespace MimeZa.GameIntegration;

// What a patched Mita method does here: run natively, be skipped, or go to the peer it targets.
public enum MitaNativeDecision { Run, Suppress, ForwardRemote }
