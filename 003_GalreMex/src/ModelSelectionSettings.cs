/*
 * Maps each ModelSelectionSlot to a model name, keyed by the slot's enum name. The dictionary
 * compares keys with case, but lookups and removals ignore case, so keys that differ only in case
 * still match. Set leaves at most one entry per slot.
 */
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Announcements;
using GalreMex.Services.GpuPlugin.Models;
using Nordatra.Ipat;
using GalreMex.Services.Voting;
using CommunityToolkit.Mvvm.Messaging;
using Nordatra.Diagnostics;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace GalreMex;

/// <summary>
/// スロットごとに選択されたモデル名。
/// </summary>
public class ModelSelectionSettings
{
    public string? Get(ModelSelectionSlot slot)
    {
        // A null dictionary, such as one set from a JSON null, reads as no selection.
        if (SelectedModelNames is null) return null;
        string key = slot.ToString();
        foreach (var kv in SelectedModelNames)
        {
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                // The first match that ignores case wins, and a blank stored name counts as unset.
                return string.IsNullOrWhiteSpace(kv.Value) ? null : kv.Value;
            }
        }
        return null;
    }

    public void Set(ModelSelectionSlot slot, string? modelName)
    {
        // A blank name is ignored rather than clearing the slot; use Remove to clear it.
        if (string.IsNullOrWhiteSpace(modelName)) return;
        SelectedModelNames ??= new Dictionary<string, string>();
        string key = slot.ToString();
        // 大文字小文字だけが異なる既存キーを除去
        foreach (string existing in SelectedModelNames.Keys.Where(k =>
            string.Equals(k, key, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(k, key, StringComparison.Ordinal)).ToList())
        {
            SelectedModelNames.Remove(existing);
        }
        SelectedModelNames[key] = modelName!;
    }

    public bool Remove(ModelSelectionSlot slot)
    {
        if (SelectedModelNames is null) return false;
        string key = slot.ToString();
        // Removes every case variant of the key and returns true if at least one was removed.
        var removed = SelectedModelNames.Keys
            .Where(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        bool any = false;
        foreach (string k in removed) any |= SelectedModelNames.Remove(k);
        return any;
    }

    public Dictionary<string, string> SelectedModelNames { get; set; } = new();
}
