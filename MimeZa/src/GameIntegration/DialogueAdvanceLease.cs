using System;

namespace MimeZa.GameIntegration;

/// <summary>
/// Holds vanilla dialogue closed while multiplayer state is logically blocked,
/// then restores the external dialogue timer and Skip edge on release.
/// </summary>
public sealed class DialogueAdvanceLease : IDisposable
{
    private readonly Action<float> writeTimer;
    private readonly Action<bool> writeSkip;
    private readonly float timer;
    private readonly bool skip;
    private bool disposed;

    public DialogueAdvanceLease(
        Func<float> readTimer,
        Action<float> writeTimer,
        Func<bool> readSkip,
        Action<bool> writeSkip)
    {
        this.writeTimer = writeTimer;
        this.writeSkip = writeSkip;
        timer = readTimer();
        skip = readSkip();
        // float.MaxValue keeps the timer from reaching its threshold for as long as the lease is
        // held.
        writeTimer(float.MaxValue);
        writeSkip(false);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before restoring, so a second Dispose never writes the saved values again.
        disposed = true;
        try
        {
            writeTimer(timer);
        }
        finally
        {
            // In finally so the Skip edge is restored even if writing the timer throws.
            writeSkip(skip);
        }
    }
}
