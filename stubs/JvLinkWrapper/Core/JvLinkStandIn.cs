// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// This class plays the JV-Link COM server: instead of downloading from JRA-VAN it reads records from
// the JSON files of a data folder, one file per record kind (RA.json, SE.json, ...), each a JSON array
// of objects whose property names are the model's property names. Every record carries MakeDate
// (yyyyMMdd), which stands for JV-Link's file timestamp.
using System.Text.Json;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Models;

namespace JvLinkWrapper.Core;

internal sealed class JvLinkStandIn
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>レコード種別と型。</summary>
    internal static readonly IReadOnlyDictionary<string, Type> RecordTypes = new Dictionary<string, Type>(StringComparer.Ordinal)
    {
        ["RA"] = typeof(RA), ["SE"] = typeof(SE), ["HR"] = typeof(HR), ["WH"] = typeof(WH),
        ["O1"] = typeof(O1), ["O2"] = typeof(O2), ["O3"] = typeof(O3), ["O4"] = typeof(O4), ["O5"] = typeof(O5), ["O6"] = typeof(O6),
        ["UM"] = typeof(UM), ["KS"] = typeof(KS), ["CH"] = typeof(CH), ["HN"] = typeof(HN), ["BT"] = typeof(BT), ["CK"] = typeof(CK),
        ["AV"] = typeof(AV), ["JC"] = typeof(JC), ["CC"] = typeof(CC), ["WE"] = typeof(WE), ["TC"] = typeof(TC), ["WF"] = typeof(WF),
    };

    private readonly JvLinkCoreOptions _options;
    private readonly Dictionary<string, (DateTime Stamp, IReadOnlyList<JvRecordBase> Records)> _cache = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public JvLinkStandIn(JvLinkCoreOptions options) => _options = options;

    /// <summary>データフォルダがあるか（JV-Link が「使える」状態か）。</summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(_options.DataDirectory) && Directory.Exists(_options.DataDirectory);

    /// <summary>JV-Link が無い環境と同じ戻り値（JVInit 不可）。</summary>
    public static int UnavailableCode => ErrorCodes.NotInitialized;

    /// <summary>
    /// ダウンロード・速報の要求を断る戻り値: JV-Link が無ければ <see cref="UnavailableCode"/>、データフォルダに
    /// MAINTENANCE という名のファイルがあればサーバーメンテナンス中 (-504)。受け付けるなら null。
    /// </summary>
    public int? RefusalCode => !IsAvailable ? UnavailableCode
        : File.Exists(Path.Combine(_options.DataDirectory!, "MAINTENANCE")) ? ErrorCodes.MaintenanceDetected : null;

    /// <summary>種別のレコードを全件読む（ファイルが無ければ空）。</summary>
    public IReadOnlyList<JvRecordBase> Read(string recordSpec)
    {
        if (!IsAvailable || !RecordTypes.TryGetValue(recordSpec, out var type)) return Array.Empty<JvRecordBase>();
        var path = Path.Combine(_options.DataDirectory!, recordSpec + ".json");
        if (!File.Exists(path)) return Array.Empty<JvRecordBase>();
        var stamp = File.GetLastWriteTimeUtc(path);
        lock (_lock)
        {
            if (_cache.TryGetValue(path, out var hit) && hit.Stamp == stamp) return hit.Records;
        }

        using var stream = File.OpenRead(path);
        var listType = typeof(List<>).MakeGenericType(type);
        var list = (System.Collections.IEnumerable?)JsonSerializer.Deserialize(stream, listType, JsonOptions);
        var records = list?.Cast<JvRecordBase>().ToList() ?? new List<JvRecordBase>();
        lock (_lock)
        {
            _cache[path] = (stamp, records);
        }
        return records;
    }

    /// <summary>レコードのファイルタイムスタンプ (yyyyMMddHHmmss)。MakeDate が無ければ開催日から。</summary>
    public static string Timestamp(JvRecordBase r)
    {
        var d = r.MakeDate;
        if (string.IsNullOrWhiteSpace(d))
        {
            var raceDate = r switch
            {
                RA x => x.RaceDate, SE x => x.RaceDate, HR x => x.RaceDate, WH x => x.RaceDate,
                OddsRecordBase x => x.RaceDate, CK x => x.RaceDate, AV x => x.RaceDate, JC x => x.RaceDate,
                CC x => x.RaceDate, WE x => x.RaceDate, TC x => x.RaceDate, WF x => x.RaceDate, _ => 0,
            };
            d = raceDate > 0 ? raceDate.ToString("D8") : "00000000";
        }
        d = d.Trim();
        return d.Length >= 14 ? d[..14] : d.PadRight(14, '0');
    }

    /// <summary>開催日 (yyyyMMdd)。開催日を持たない種別は null。</summary>
    public static string? RaceDateKey(JvRecordBase r)
    {
        var raceDate = r switch
        {
            RA x => x.RaceDate, SE x => x.RaceDate, HR x => x.RaceDate, WH x => x.RaceDate,
            OddsRecordBase x => x.RaceDate, CK x => x.RaceDate, AV x => x.RaceDate, JC x => x.RaceDate,
            CC x => x.RaceDate, WE x => x.RaceDate, TC x => x.RaceDate, WF x => x.RaceDate, _ => 0,
        };
        return raceDate > 0 ? raceDate.ToString("D8") : null;
    }

    /// <summary>
    /// 速報系の照会: キーが8桁なら開催日、それ以上ならレースID（または開催ID）の前方一致で選ぶ。
    /// </summary>
    public IReadOnlyList<JvRecordBase> ReadForKey(string recordSpec, string key)
    {
        key = key.Trim();
        var records = Read(recordSpec);
        if (key.Length <= 8) return records.Where(r => RaceDateKey(r) == key).ToList();
        return records.Where(r => r.Id.StartsWith(key, StringComparison.Ordinal)
                                  || (r is WE we && key.StartsWith(we.MeetingId, StringComparison.Ordinal) && we.MeetingId.Length > 0))
            .ToList();
    }
}
