namespace CalsaVik.Core;

/// <summary>The rule every chat text passes before it is sent or shown.</summary>
public static class ChatText
{
    /// <summary>Longest text kept, in characters.</summary>
    public const int MaxLength = 4000;

    /// <summary>
    /// Line breaks become "\n" and every other control character is dropped; the result is trimmed
    /// and capped at <see cref="MaxLength"/>. Null reads as empty.
    /// </summary>
    public static string Clean(string? text)
    {
        var unified = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var kept = new string(unified.Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
        return kept.Length > MaxLength ? kept[..MaxLength] : kept;
    }
}

/// <summary>Remembers the last letters handled, by id, so a re-delivered letter is handled once.</summary>
public sealed class MailSeen(int capacity)
{
    private readonly HashSet<Guid> _ids = new();
    private readonly Queue<Guid> _order = new();
    private readonly object _gate = new();

    /// <summary>True the first time an id is seen; the oldest id is forgotten past the capacity.</summary>
    public bool First(Guid id)
    {
        lock (_gate)
        {
            if (!_ids.Add(id)) return false;
            _order.Enqueue(id);
            while (_order.Count > capacity) _ids.Remove(_order.Dequeue());
            return true;
        }
    }
}
