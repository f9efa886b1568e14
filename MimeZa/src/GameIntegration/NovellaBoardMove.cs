/*
 * Validates, encodes and reconciles moves for a nine-cell board game and its dialogue commands,
 * and controls an input flag around callbacks. NovellaBoardMove.Encode writes the same
 * bar-separated shape that NovellaPolicy.TryMove parses. ReplayMove compares a parsed move with
 * the current step and board to choose apply, already applied or wait. NovellaInputLease keeps
 * input off while held and turns the saved state back on only while callbacks run, counting nested
 * callbacks. The remaining predicates fold several flags into a single yes-or-no decision.
 */
using System.Globalization;

namespace MimeZa.GameIntegration;

public readonly record struct NovellaBoardMove(int Step, string Before, int Index, bool Player)
{
    /// <summary>
    /// For Step 3, Before "000000000", Index 4 and Player true this yields "3|000000000|4|1", which
    /// TryMove accepts because cell 4 is '0'.
    /// </summary>
    public string Encode() => Step.ToString(CultureInfo.InvariantCulture) + "|" + Before + "|" + Index.ToString(CultureInfo.InvariantCulture) + "|" + (Player ? "1" : "0");
}

public sealed class NovellaCallbackOwnership : IDisposable
{
    private IDisposable? dispatch;

    /// <summary>
    /// The dispatch is entered at construction, and the disposable it returns is the one Dispose
    /// later releases.
    /// </summary>
    public NovellaCallbackOwnership(Func<IDisposable> enterDispatch) => dispatch = enterDispatch();

    public void Dispose()
    {
        // The field is cleared before disposing, so a repeated Dispose finds null and does
        // nothing.
        var value = dispatch;
        dispatch = null;
        value?.Dispose();
    }
}

public sealed class NovellaInputLease : IDisposable
{
    private readonly Func<bool> read;
    private readonly Action<bool> write;
    private bool desired;
    private bool disposed;
    private int depth;

    public NovellaInputLease(Func<bool> read, Action<bool> write)
    {
        this.read = read;
        this.write = write;
        // The current state is saved before input is switched off, and Dispose writes it back.
        desired = read();
        write(false);
    }

    public IDisposable BeforeCallback()
    {
        // Only the outermost callback restores input; nested calls just raise the depth.
        if (depth++ == 0) write(desired);
        return new Callback(this);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        write(desired);
    }

    private sealed class Callback : IDisposable
    {
        private NovellaInputLease? owner;

        internal Callback(NovellaInputLease owner) => this.owner = owner;

        public void Dispose()
        {
            // Clearing owner makes each handle lower the depth at most once.
            if (owner is not { } value) return;
            owner = null;
            if (--value.depth == 0 && !value.disposed)
            {
                // Re-reads the state when the last callback ends, so a change made during the
                // callback is what Dispose restores later. A lease disposed during the callback has
                // already restored input, so it is not turned off again.
                value.desired = value.read();
                value.write(false);
            }
        }
    }
}

public static class NovellaPolicy
{
    /// <summary>
    /// Accepts non-blank text of up to 480 characters with no control characters.
    /// </summary>
    private static bool ValidIdentity(string text) => !string.IsNullOrWhiteSpace(text) && text.Length <= 480 && !text.Any(char.IsControl);
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "+5" and " 5" fail and only plain
    /// digits from 0 to maximum pass.
    /// </summary>
    private static bool Number(string text, int maximum, out int value) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= maximum;

    public static bool ValidLine(string text)
    {
        if (text is null || text.Length > 100) return false;
        var parts = text.Split(':');
        // "intro-2:12:0" passes: it has three parts, a 1 to 64 character key of letters, digits or
        // hyphens, and two numbers of at most 4096.
        return parts.Length == 3 && parts[0].Length is > 0 and <= 64 && parts[0].All(c => char.IsLetterOrDigit(c) || c == '-') && Number(parts[1], 4096, out _) && Number(parts[2], 4096, out _);
    }

    public static bool TryBoard(string text, out int step, out string board)
    {
        step = 0;
        board = "";
        if (text is null || text.Length > 80) return false;
        var parts = text.Split('|');
        // The step must be from 0 to 64 and the board exactly nine '0', '1' or '2' characters, as
        // in "5|120000000".
        if (parts.Length != 2 || !Number(parts[0], 64, out step) || parts[1].Length != 9 || parts[1].Any(c => c is < '0' or > '2')) return false;
        board = parts[1];
        return true;
    }

    public static bool TryMove(string text, out NovellaBoardMove move)
    {
        move = default;
        if (text is null || text.Length > 90) return false;
        var parts = text.Split('|');
        // Limiting the index to 0 through 8 keeps board[index] in range, and the chosen cell must
        // be empty ('0').
        if (parts.Length != 4 || !TryBoard(parts[0] + "|" + parts[1], out var step, out var board) || !Number(parts[2], 8, out var index) || parts[3] is not ("0" or "1") || board[index] != '0') return false;
        move = new NovellaBoardMove(step, board, index, parts[3] == "1");
        return true;
    }

    public static NovellaMoveDisposition ReplayMove(NovellaBoardMove move, int step, string board)
    {
        if (step == move.Step && board == move.Before) return NovellaMoveDisposition.Apply;
        var buffer = move.Before.ToCharArray();
        // With Before "100000000", Index 4 and Player false, the after-board is "100010000". Step
        // 2 with the old board gives Apply, step 3 with the new board gives AlreadyApplied, and
        // anything else gives Wait.
        buffer[move.Index] = move.Player ? '2' : '1';
        return step == move.Step + 1 && board == new string(buffer) ? NovellaMoveDisposition.AlreadyApplied : NovellaMoveDisposition.Wait;
    }

    public static bool ValidCommand(string method, string payload)
    {
        if (payload is null || payload.Length > 1024) return false;
        // Unknown method names are rejected. CanClick expects a 0 or 1 flag, a bar, then a board
        // such as "1|3|000000000".
        return method switch
        {
            "PlayDialogue" => ValidIdentity(payload),
            "NextDialogue" or "BoardNextDialogue" or "PrintFinish" => ValidLine(payload),
            "DestroyGame" or "Button" or "Finish" => payload.Length == 0,
            "ClickCase" => TryMove(payload, out _),
            "CanClick" => payload.Length > 2 && payload[1] == '|' && payload[0] is '0' or '1' && TryBoard(payload[2..], out _, out _),
            _ => false
        };
    }

    /// <summary>
    /// Publishing happens only on the host, outside replay, when not already dispatched and at
    /// depth zero.
    /// </summary>
    public static bool Publish(bool host, bool replay, bool dispatched, int depth) => host && !replay && !dispatched && depth == 0;

    public static bool PublishMove(bool host, bool replay, int moveDepth) => host && !replay && moveDepth == 0;

    /// <summary>
    /// A cell can be requested only if it is empty (value 0) and every flag allows it.
    /// </summary>
    public static bool CanRequestCell(bool active, bool enabled, bool destroying, bool bound, bool canClick, int value) => active && enabled && !destroying && bound && canClick && value == 0;

    /// <summary>
    /// True only for a non-host whose earlier state was set.
    /// </summary>
    public static bool RestoreWaitClick(bool host, bool before) => !host && before;
}
