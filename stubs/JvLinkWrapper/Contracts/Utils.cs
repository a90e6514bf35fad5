// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Shared helpers: JV-Link error codes and their guidance, display names, payout parsing, code conversion.
using System.Globalization;
using JvLinkWrapper.Enums;

namespace JvLinkWrapper.Contracts.Utils;

/// <summary>JV-Link の戻り値コードの分類。</summary>
public static class ErrorCodes
{
    /// <summary>該当データなし（正常）。</summary>
    public const int NoData = -1;
    /// <summary>該当データなし（速報系の未配信）。</summary>
    public const int NotDelivered = -111;
    /// <summary>該当データなし（レース未存在）。</summary>
    public const int NoRace = -114;
    /// <summary>認証エラー（利用キー不正）。</summary>
    public const int AuthenticationFailed = -301;
    /// <summary>利用キーの有効期限切れ。</summary>
    public const int KeyExpired = -302;
    /// <summary>利用キー未設定。</summary>
    public const int KeyNotSet = -303;
    /// <summary>サーバーメンテナンス中。</summary>
    public const int MaintenanceDetected = -504;
    /// <summary>JVInit されていない（JV-Link が初期化できない）。</summary>
    public const int NotInitialized = -1011;
    /// <summary>ディスク空き容量不足。</summary>
    public const int DiskFull = -1013;
    /// <summary>JV-Link がインストールされていない。</summary>
    public const int NotInstalled = -1014;

    /// <summary>データが無いだけの正常応答か。</summary>
    public static bool IsNormalNoData(int code) => code is NoData or NotDelivered or NoRace;

    /// <summary>続けても成功しない（同期を成立させない）エラーか。</summary>
    public static bool IsSyncBlockingError(int code)
        => code is AuthenticationFailed or KeyExpired or KeyNotSet or MaintenanceDetected or NotInitialized or DiskFull or NotInstalled
           || code is -201 or -211 or -401 or -411 or -412 or -413 or -421 or -431;

    /// <summary>利用者の対処で直るため案内を出すべきエラーか。</summary>
    public static bool RequiresUserGuidance(int code) => JvLinkErrorGuidance.TryGetUserMessage(code, out _);
}

/// <summary>JV-Link エラーの利用者向け案内文。</summary>
public static class JvLinkErrorGuidance
{
    private static readonly IReadOnlyDictionary<int, string> Messages = new Dictionary<int, string>
    {
        [ErrorCodes.AuthenticationFailed] = "JRA-VAN の認証に失敗しました。JV-Link の設定で利用キーを確認してください。",
        [ErrorCodes.KeyExpired] = "JRA-VAN の利用キーの有効期限が切れています。利用キーを更新してください。",
        [ErrorCodes.KeyNotSet] = "JRA-VAN の利用キーが設定されていません。JV-Link の設定で利用キーを登録してください。",
        [-201] = "JV-Link の初期化に失敗しました (JVInit 未実行)。アプリを再起動してください。",
        [-211] = "JV-Link のレジストリ内容が不正です。JV-Link を再インストールしてください。",
        [-401] = "JV-Link 内部でエラーが発生しました。JV-Link の設定（プロキシ・jvlink.ini）を確認してください。",
        [-411] = "JRA-VAN サーバーへ接続できません。ネットワーク・プロキシ設定を確認してください。",
        [-412] = "JRA-VAN サーバーへ接続できません。ネットワーク・プロキシ設定を確認してください。",
        [-413] = "JRA-VAN サーバーへ接続できません。ネットワーク・プロキシ設定を確認してください。",
        [-421] = "JRA-VAN サーバーの応答が不正です。時間をおいて再度お試しください。",
        [-431] = "JRA-VAN サーバーの応答が不正です。時間をおいて再度お試しください。",
        [ErrorCodes.MaintenanceDetected] = "JRA-VAN サーバーはメンテナンス中です。メンテナンス終了後に再度お試しください。",
        [ErrorCodes.NotInitialized] = "JV-Link を初期化できませんでした。JV-Link がインストールされているか確認してください。",
        [ErrorCodes.DiskFull] = "ディスクの空き容量が不足しています。空き容量を確保してから再度お試しください。",
        [ErrorCodes.NotInstalled] = "JV-Link がインストールされていません。JRA-VAN の JV-Link をインストールしてください。",
    };

    /// <summary>案内文がある場合 true。</summary>
    public static bool TryGetUserMessage(int errorCode, out string message)
    {
        if (Messages.TryGetValue(errorCode, out var m))
        {
            message = m;
            return true;
        }
        message = null!;
        return false;
    }

    /// <summary>原因を特定できない失敗の汎用案内文。</summary>
    public static string GetFailureMessage()
        => "JRA-VAN のデータを取得できませんでした。JV-Link の設定とネットワーク接続を確認し、再度お試しください。";

    /// <summary>エラーコードに案内文があればそれを、無ければ（null を含む）汎用案内文を返す。</summary>
    public static string GetFailureMessage(int? errorCode)
        => errorCode is { } code && TryGetUserMessage(code, out var message) ? message : GetFailureMessage();
}

/// <summary>データ種別 (DataSpec) の表示名。</summary>
public static class JvDataDisplayNames
{
    private static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["RACE"] = "レース情報",
        ["DIFN"] = "マスタ情報",
        ["DIFF"] = "マスタ情報",
        ["BLOD"] = "血統情報",
        ["BLDN"] = "血統情報",
        ["SLOP"] = "坂路調教",
        ["WOOD"] = "ウッドチップ調教",
        ["TOKU"] = "特別登録馬",
        ["YSCH"] = "開催スケジュール",
        ["HOSE"] = "競走馬市場取引価格",
        ["HOSN"] = "競走馬市場取引価格",
        ["HOYU"] = "馬名の意味由来",
        ["COMM"] = "各種解説",
        ["MING"] = "マイニング",
        ["SNAP"] = "出走時点情報",
        ["SNPN"] = "出走時点情報",
        ["O1"] = "単勝・複勝・枠連オッズ",
        ["O2"] = "馬連オッズ",
        ["O3"] = "ワイドオッズ",
        ["O4"] = "馬単オッズ",
        ["O5"] = "3連複オッズ",
        ["O6"] = "3連単オッズ",
    };

    public static bool TryGetDataSpecName(string? dataSpec, out string name)
    {
        if (dataSpec != null && Names.TryGetValue(dataSpec, out var n))
        {
            name = n;
            return true;
        }
        name = dataSpec ?? "";
        return false;
    }
}

/// <summary>払戻の1組。</summary>
public sealed class PayoutItem
{
    /// <summary>組番（馬番は先頭ゼロなし、複数頭は "-" 区切り）。</summary>
    public string Kumiban { get; init; } = "";
    /// <summary>払戻金（100円あたり, 円）。</summary>
    public int Amount { get; init; }
    public int Ninki { get; init; }
    /// <summary>組番・払戻金が有効な値か。</summary>
    public bool IsValid { get; init; }
}

/// <summary>HR の固定長払戻文字列の解釈。</summary>
public static class PayoutParser
{
    /// <summary>単勝: 馬番2 + 払戻金9 + 人気2。</summary>
    public static IReadOnlyList<PayoutItem> ParseTansyo(string? payout) => Parse(payout, 1, 13, 9, 2);

    /// <summary>複勝: 馬番2 + 払戻金9 + 人気2。</summary>
    public static IReadOnlyList<PayoutItem> ParseFukusyo(string? payout) => Parse(payout, 1, 13, 9, 2);

    private static IReadOnlyList<PayoutItem> Parse(string? payout, int horses, int entryLength, int amountLength, int ninkiLength)
    {
        var items = new List<PayoutItem>();
        if (string.IsNullOrEmpty(payout)) return items;
        var kumiLength = horses * 2;
        for (var pos = 0; pos + entryLength <= payout.Length; pos += entryLength)
        {
            var kumi = payout.Substring(pos, kumiLength);
            var amountText = payout.Substring(pos + kumiLength, amountLength);
            var ninkiText = payout.Substring(pos + kumiLength + amountLength, ninkiLength);
            if (kumi.Trim().Length == 0 && amountText.Trim().Length == 0) continue;
            var parts = new List<string>();
            var kumiOk = true;
            for (var i = 0; i < horses; i++)
            {
                if (int.TryParse(kumi.AsSpan(i * 2, 2), out var u) && u > 0) parts.Add(u.ToString(CultureInfo.InvariantCulture));
                else kumiOk = false;
            }
            var amountOk = int.TryParse(amountText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var amount) && amount > 0;
            int.TryParse(ninkiText.Trim(), out var ninki);
            if (parts.Count == 0) continue;
            items.Add(new PayoutItem
            {
                Kumiban = string.Join("-", parts),
                Amount = amountOk ? amount : 0,
                Ninki = ninki,
                IsValid = kumiOk && amountOk,
            });
        }
        return items;
    }
}

/// <summary>JV-Link のコード値の表示・判定。</summary>
public static class JvCodeConverter
{
    /// <summary>芝コース (トラックコード 10-22, 障害芝 51-54,58,59) か。</summary>
    public static bool IsShiba(string? trackCd)
        => Enums.Track.ParseFromJvData(trackCd).Surface == Enums.SurfaceTypeCode.Turf;

    /// <summary>天候名 (1:晴 2:曇 3:雨 4:小雨 5:雪 6:小雪)。不明は "--"。</summary>
    public static string GetWeatherName(string? tenkoCd) => tenkoCd?.Trim() switch
    {
        "1" => "晴", "2" => "曇", "3" => "雨", "4" => "小雨", "5" => "雪", "6" => "小雪",
        _ => "--",
    };

    /// <summary>馬場状態 (1:良 2:稍重 3:重 4:不良)。不明は "--"。</summary>
    public static string GetBabaCondition(string? babaCd) => babaCd?.Trim() switch
    {
        "1" => "良", "2" => "稍重", "3" => "重", "4" => "不良",
        _ => "--",
    };

    /// <summary>競馬場名。不明は "--"。</summary>
    public static string GetJyoName(string? jyoCd)
    {
        var name = Enums.RaceCourseCodeExtensions.ParseFromJvData(jyoCd).GetName();
        return string.IsNullOrEmpty(name) ? "--" : name;
    }

    /// <summary>着差コードの表示 (例 "1  " → "1", "A  " → "ハナ")。</summary>
    public static string GetChakusaDisplay(string? chakusaCd)
    {
        var c = chakusaCd?.Trim() ?? "";
        return c switch
        {
            "" => "",
            "A" => "ハナ",
            "H" => "アタマ",
            "K" => "クビ",
            "D" => "同着",
            "T" => "大差",
            "Z" => "",
            "_12" or "12" => "1/2",
            "_34" or "34" => "3/4",
            "112" => "1.1/2",
            "114" => "1.1/4",
            "134" => "1.3/4",
            "212" => "2.1/2",
            _ => c.TrimStart('0', '_'),
        };
    }

    /// <summary>データ区分が「中止」(9) または「削除」(0) のレースか。</summary>
    public static bool IsRaceInvalid(string? dataKubun) => dataKubun?.Trim() is "9" or "0";
}
