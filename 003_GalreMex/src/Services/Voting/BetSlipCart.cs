/*
 * Keeps an ordered list of bet-slip entries, unique by TicketKey, behind a single lock. Changed is
 * raised after a call only when it actually altered the list. The event is raised after the lock
 * is released, so handlers that read Entries take the lock again rather than running inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalreMex.Services.Voting;

/// <summary>
/// 買い目ウィンドウへ渡す買い目の入れ物 (アプリ内で共有する)。
/// 同じ投票券 (<see cref="BetSlipEntry.TicketKey"/>) は 1 度しか入らない。
/// </summary>
public sealed class BetSlipCart
{
    private readonly object _lock = new();
    private readonly List<BetSlipEntry> _entries = new();

    /// <summary>中身が変わったときに発生する。</summary>
    public event EventHandler? Changed;

    /// <summary>追加順の買い目。</summary>
    public IReadOnlyList<BetSlipEntry> Entries
    {
        // Returns a copy, so callers can enumerate it while other threads change the cart.
        get { lock (_lock) return _entries.ToList(); }
    }

    /// <summary>同じ投票券の買い目が入っているか。</summary>
    public bool Contains(BetSlipEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_lock) return _entries.Any(e => e.TicketKey == entry.TicketKey);
    }

    /// <summary>まだ入っていない買い目を追加し、追加した数を返す。</summary>
    public int Add(IEnumerable<BetSlipEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        int added = 0;
        lock (_lock)
        {
            foreach (var entry in entries)
            {
                // Null entries are skipped, and so are duplicates, including duplicates within the
                // same batch, because each added entry is checked against later ones.
                if (entry is null || _entries.Any(e => e.TicketKey == entry.TicketKey)) continue;
                _entries.Add(entry);
                added++;
            }
        }
        if (added > 0) OnChanged();
        return added;
    }

    /// <summary>買い目を 1 つ外す。</summary>
    public bool Remove(BetSlipEntry entry)
    {
        bool removed;
        // List.Remove matches by the entry's own equality, not by TicketKey.
        lock (_lock) removed = _entries.Remove(entry);
        if (removed) OnChanged();
        return removed;
    }

    /// <summary>指定の投票券キーの買い目を外す (投票済みの買い目の片付け)。</summary>
    public int RemoveByTicketKeys(IEnumerable<string> ticketKeys)
    {
        // A null key list is treated as empty. Keys are compared ordinally.
        var keys = new HashSet<string>(ticketKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
        int removed;
        lock (_lock) removed = _entries.RemoveAll(e => keys.Contains(e.TicketKey));
        if (removed > 0) OnChanged();
        return removed;
    }

    /// <summary>全ての買い目を外す。</summary>
    public void Clear()
    {
        bool any;
        lock (_lock)
        {
            any = _entries.Count > 0;
            _entries.Clear();
        }
        if (any) OnChanged();
    }

    /// <summary>
    /// 指定の投票券キーの買い目に出走取消・競走除外の印を付け、新たに印を付けた数を返す。
    /// 印を付けた買い目は複製に置き換わる (表示行を作り直させるため)。
    /// </summary>
    public int MarkScratched(IEnumerable<string> ticketKeys)
    {
        var keys = new HashSet<string>(ticketKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
        int marked = 0;
        lock (_lock)
        {
            for (var i = 0; i < _entries.Count; i++)
            {
                // Entries that are already scratched are skipped, so a repeated call returns 0 and
                // raises no event.
                if (_entries[i].IsScratched || !keys.Contains(_entries[i].TicketKey)) continue;
                // The copy replaces the original at the same index, so the order of entries is
                // kept.
                _entries[i] = _entries[i].AsScratched();
                marked++;
            }
        }
        if (marked > 0) OnChanged();
        return marked;
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
