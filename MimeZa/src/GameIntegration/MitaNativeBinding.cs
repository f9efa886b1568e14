namespace MimeZa.GameIntegration;

// Whether a shared L8 callback is bound to the observed animator: not known yet, the same, or another.
public enum MitaNativeBinding { Waiting, Ready, Invalid }
