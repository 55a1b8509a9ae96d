using System.Text;

namespace Aldania.Agents.Workspace;

/// <summary>
/// Collects a process's output line by line, keeping the head and the tail of it.
/// </summary>
/// <remarks>
/// Output beyond the cap is cut from the middle rather than the end, so both how a run started and how
/// it ended are kept. What is cut is counted in characters, the unit the cap is measured in.
/// </remarks>
internal sealed class CappedOutput
{
    private readonly object _lock = new();
    private readonly StringBuilder _head = new();
    private readonly Queue<string> _tail = new();
    private readonly int _half;
    private bool _headFull;
    private int _tailLength;
    private long _total;

    /// <param name="cap">
    /// How many characters are kept, split evenly between the head and the tail.
    /// </param>
    public CappedOutput(int cap)
    {
        // An odd cap loses one character. A cap of 5 gives halves of 2, so at most 4 characters
        // are kept.
        _half = cap / 2;
    }

    public bool IsEmpty
    {
        // Empty lines still count one character each, so output made only of blank lines is not
        // empty.
        get { lock (_lock) { return _total == 0; } }
    }

    public void Append(string line)
    {
        lock (_lock)
        {
            // Counted in characters, with one more for the line's newline.
            _total += line.Length + 1;

            // The head takes only whole lines. The first line that does not fit sets _headFull, so
            // a later short line can never slip into the head out of order.
            if (!_headFull && _head.Length + line.Length + 1 <= _half)
            {
                _head.Append(line).Append('\n');
                return;
            }

            // Once the head is full, every further line goes to the tail.
            _headFull = true;
            _tail.Enqueue(line);
            _tailLength += line.Length + 1;
            // Count > 1 keeps at least the newest line, even when that line alone is over the
            // half.
            while (_tailLength > _half && _tail.Count > 1)
            {
                // The newest line is always kept, even when it alone exceeds the half; rendering cuts
                // the excess.
                _tailLength -= _tail.Dequeue().Length + 1;
            }
        }
    }

    /// <remarks>
    /// <paramref name="trailer"/>, when present, is placed <i>after</i> the output, so facts about how the
    /// command ended are never among what is cut.
    /// </remarks>
    public string ToText(string? trailer)
    {
        lock (_lock)
        {
            var tail = string.Concat(_tail.Select(line => line + "\n"));
            if (tail.Length > _half)
            {
                tail = tail[^_half..];
                // Step past the low half of a surrogate pair the cut fell on.
                if (tail.Length > 0 && char.IsLowSurrogate(tail[0])) tail = tail[1..];
            }

            // Computed against the text actually returned rather than the whole.
            var omitted = _total - _head.Length - tail.Length;
            // Example: total 100, head 40, tail 40 gives "[20 characters cut]". A dropped low
            // surrogate adds one to the count.
            var body = omitted > 0 ? $"{_head}[{omitted} characters cut]\n{tail}" : _head + tail;
            // Without a trailer, empty output becomes "(no output)". With a trailer, empty output
            // yields the trailer alone.
            return trailer is null
                ? body.Length == 0 ? "(no output)" : body
                : body + trailer;
        }
    }
}
