// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Kinds of JV-Link numeric fields that may hold markers instead of values, and their parsers.
namespace JvLinkWrapper.Models;

/// <summary>ハロンタイムの状態。</summary>
public enum HaronTimeKind
{
    /// <summary>値なし（空白・ゼロ）。</summary>
    None = 0,
    /// <summary>有効値。</summary>
    Valid = 1,
    /// <summary>接頭コードをクリアした有効値（Valid と同じ）。</summary>
    接頭コードクリア = Valid,
    /// <summary>計測不能 ("999")。</summary>
    Unmeasurable = 2,
}

/// <summary>タイム差の状態。</summary>
public enum TimeDiffKind
{
    None = 0,
    /// <summary>1着馬（2着とのタイム差、符号マイナス）。</summary>
    Winner = 1,
    /// <summary>2着以下（1着とのタイム差）。</summary>
    Behind = 2,
    /// <summary>計測不能 ("9999")。</summary>
    Unmeasurable = 3,
}

/// <summary>馬体重増減の状態。</summary>
public enum WeightDiffKind
{
    /// <summary>未発表。</summary>
    None = 0,
    Plus = 1,
    Minus = 2,
    /// <summary>増減なし。</summary>
    Zero = 3,
    /// <summary>前走なし（初出走、増減は空白）。</summary>
    FirstRun = 4,
    /// <summary>計不能 ("999")。</summary>
    Unmeasurable = 5,
    /// <summary>判定不能（Unmeasurable と同じ）。</summary>
    False = Unmeasurable,
}

/// <summary>WH・SE の馬体重欄の解釈。</summary>
public static class HorseWeightFields
{
    /// <summary>馬体重文字列 (3桁) を kg に。空白・"999"・"000" は null。</summary>
    public static int? ParseWeight(string? weight)
        => int.TryParse(weight?.Trim(), out var w) && w > 0 && w < 999 ? w : null;

    /// <summary>増減符号と増減差を符号付き kg に。初出走・計不能・未発表は null。</summary>
    public static int? ParseDiff(string? sign, string? diff)
    {
        var kind = ClassifyDiff(sign, diff);
        if (kind is WeightDiffKind.None or WeightDiffKind.FirstRun or WeightDiffKind.Unmeasurable) return null;
        var d = int.Parse(diff!.Trim());
        return kind == WeightDiffKind.Minus ? -d : d;
    }

    public static WeightDiffKind ClassifyDiff(string? sign, string? diff)
    {
        if (sign == null && diff == null) return WeightDiffKind.None;
        var d = diff?.Trim() ?? "";
        var s = sign?.Trim() ?? "";
        if (d == "999") return WeightDiffKind.Unmeasurable;
        if (d.Length == 0) return s.Length == 0 && diff != null && diff.Length > 0 ? WeightDiffKind.FirstRun : WeightDiffKind.None;
        if (!int.TryParse(d, out var n)) return WeightDiffKind.Unmeasurable;
        if (n == 0) return WeightDiffKind.Zero;
        return s == "-" ? WeightDiffKind.Minus : WeightDiffKind.Plus;
    }

    /// <summary>増減が初出走を示し、かつ出走取消・除外でないか。</summary>
    public static bool IsFirstRun(WeightDiffKind kind, string? ijyoCd)
        => kind == WeightDiffKind.FirstRun
           && !Enums.AbnormalCodeExtensions.IsNonStarter(Enums.AbnormalCodeExtensions.ParseFromJvData(ijyoCd));
}

/// <summary>騎手コード欄の解釈。</summary>
public static class KisyuCodeFields
{
    /// <summary>有効な騎手コード（5桁で "00000" 以外）か。</summary>
    public static bool IsUsable(string? kisyuCode)
    {
        var c = kisyuCode?.Trim();
        return !string.IsNullOrEmpty(c) && c.Length == 5 && c.All(char.IsDigit) && c != "00000";
    }

    /// <summary>有効な騎手コードならそのコード、そうでなければ null。</summary>
    public static string? Interpret(string? kisyuCode) => IsUsable(kisyuCode) ? kisyuCode!.Trim() : null;
}
