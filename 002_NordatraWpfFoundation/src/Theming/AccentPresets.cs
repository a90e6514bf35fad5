/*
 * Defines a fixed set of accent colour choices, each with a storable id, a display name and an RGB
 * colour, and lists them in display order. Resolve maps a saved id back to a choice, ignoring
 * case, and returns the caller's fallback when the id is null, empty or unknown.
 * AccentPresetOption wraps each preset for a bound settings list. It copies the id, adds the
 * default marker to the display name of the preset passed as default, and builds a frozen swatch
 * brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Nordatra.WpfFoundation.Theming;

/// <summary>アクセント色の候補 1 件。<see cref="Id"/> を設定ファイルに保存する。</summary>
/// <param name="Id">保存用の識別子。</param>
/// <param name="DisplayName">設定画面に出す名前。</param>
/// <param name="Color">アクセント色。</param>
public sealed record AccentPreset(string Id, string DisplayName, Color Color);

/// <summary>選べるアクセント色の一覧。</summary>
public static class AccentPresets
{
    /// <summary>
    /// These Id strings are the values written to settings, so changing one makes Resolve return
    /// the fallback for values that were already saved.
    /// </summary>
    public static readonly AccentPreset BrightBlue = new("bright-blue", "ブルー", Color.FromRgb(0x00, 0x78, 0xD4));
    public static readonly AccentPreset Teal = new("teal", "ティール", Color.FromRgb(0x00, 0x99, 0xBC));
    public static readonly AccentPreset Green = new("green", "グリーン", Color.FromRgb(0x10, 0x89, 0x3E));
    public static readonly AccentPreset Purple = new("purple", "パープル", Color.FromRgb(0x88, 0x64, 0xD8));
    public static readonly AccentPreset Orange = new("orange", "オレンジ", Color.FromRgb(0xF7, 0x63, 0x0C));
    public static readonly AccentPreset Red = new("red", "レッド", Color.FromRgb(0xE8, 0x11, 0x23));

    /// <summary>表示順の全候補。</summary>
    public static IReadOnlyList<AccentPreset> All { get; } = [BrightBlue, Teal, Green, Purple, Orange, Red];

    /// <summary>
    /// 保存済みの識別子を候補に解決する。空・未知の識別子は <paramref name="fallback"/>（大文字小文字は区別しない）。
    /// </summary>
    public static AccentPreset Resolve(string? id, AccentPreset fallback)
        => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) ?? fallback;
}

/// <summary>設定画面の選択肢 1 件（バインド用）。</summary>
public sealed class AccentPresetOption
{
    private AccentPresetOption(AccentPreset preset, bool isDefault)
    {
        Id = preset.Id;
        // isDefault comes from record equality in CreateAll, which compares Id, DisplayName and
        // Color, so passing one of the static presets marks exactly that option.
        DisplayName = isDefault ? $"{preset.DisplayName}（既定）" : preset.DisplayName;
        Brush = new SolidColorBrush(preset.Color);
        // Freezing makes the brush unmodifiable, so it can be shared by bindings and read from any
        // thread.
        Brush.Freeze();
    }

    /// <summary>保存用の識別子（SelectedValuePath に使う）。</summary>
    public string Id { get; }

    /// <summary>表示名。既定の色には「（既定）」を付ける。</summary>
    public string DisplayName { get; }

    /// <summary>見本の色。</summary>
    public SolidColorBrush Brush { get; }

    /// <summary>全候補の選択肢を作る。<paramref name="defaultPreset"/> に既定の印を付ける。</summary>
    public static IReadOnlyList<AccentPresetOption> CreateAll(AccentPreset defaultPreset)
        => AccentPresets.All.Select(p => new AccentPresetOption(p, p == defaultPreset)).ToList();
}
