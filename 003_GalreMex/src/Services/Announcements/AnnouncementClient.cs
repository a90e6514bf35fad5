/*
 * Fetches the announcement list with one GET and reads the body under a size cap and a timeout. It
 * then checks the envelope and parses, filters and deduplicates each item before returning those
 * to show. Each item must pass TryParseItem (shape and type rules), IsAudienceMatch (time window,
 * app, plan, version range) and AnnouncementDisplayPolicy.ShouldDisplay, which sees a private copy
 * of the caller's settings. A failure at the request or envelope level yields an empty list rather
 * than an exception. A bad item is skipped without affecting the others.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalreMex.Services.License;
using Serilog;

namespace GalreMex.Services.Announcements;

/// <summary>
/// アプリ内お知らせを取得し、内容を検証したうえで表示対象のものだけを返す。
/// 呼出側が渡した <see cref="AnnouncementSettings"/> はスナップショットとして扱い、変更しない。
/// </summary>
public sealed class AnnouncementClient : IDisposable
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes) cap on the raw body. ReadLimitedStringAsync enforces it both from
    /// Content-Length and while streaming.
    /// </summary>
    internal const int MaxResponseBytes = 1_048_576;

    /// <summary>
    /// A list longer than this rejects the whole response; it is not truncated.
    /// </summary>
    internal const int MaxAnnouncementCount = 100;

    public static readonly TimeSpan DefaultFetchTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _httpClient;
    private readonly string _supabaseUrl;
    private readonly TimeSpan _fetchTimeout;
    /// <summary>
    /// Set only through the internal constructor. The public one never lets Dispose touch the
    /// caller's HttpClient.
    /// </summary>
    private readonly bool _ownsHttpClient;

    public AnnouncementClient(HttpClient httpClient, string supabaseUrl, TimeSpan? fetchTimeout = null)
        : this(httpClient, supabaseUrl, fetchTimeout, ownsHttpClient: false)
    {
    }

    internal AnnouncementClient(HttpClient httpClient, string supabaseUrl, TimeSpan? fetchTimeout, bool ownsHttpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Trailing slashes are trimmed so that appending the function path yields a single slash.
        // A null URL becomes empty, which makes every fetch return an empty list.
        _supabaseUrl = supabaseUrl?.TrimEnd('/') ?? string.Empty;
        _fetchTimeout = fetchTimeout ?? DefaultFetchTimeout;
        _ownsHttpClient = ownsHttpClient;

        // A zero or negative timeout throws here; a null timeout falls back to the 5-second
        // default.
        if (_fetchTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(fetchTimeout));
        }
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>認証不要の公開取得を5秒以内で行う。失敗・無効JSONは通常経路へ誘導する。</summary>
    public async Task<IReadOnlyList<Announcement>> GetEligibleAsync(
        string appId,
        string appVersion,
        string currentPlan,
        AnnouncementSettings localSettings,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // A missing base URL, a blank appId or an app version NumericAppVersion cannot parse
        // returns an empty list before any network call.
        if (string.IsNullOrWhiteSpace(_supabaseUrl) || string.IsNullOrWhiteSpace(appId) ||
            !NumericAppVersion.TryParse(appVersion, out var parsedAppVersion))
        {
            return Array.Empty<Announcement>();
        }

        // The settings are copied first so that ShouldDisplay, which may assign a States
        // dictionary, never writes into the caller's object.
        var settingsSnapshot = Snapshot(localSettings);
        try
        {
            // The linked source cancels on either the caller's token or the timeout, and one token
            // covers both the headers and the body read.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_fetchTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Get,
                _supabaseUrl + "/functions/v1/announcements");
            // ResponseHeadersRead returns before the body is buffered, so ReadLimitedStringAsync
            // can stop at the size cap.
            using var response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<Announcement>();
            }

            var json = await ReadLimitedStringAsync(response.Content, timeoutCts.Token).ConfigureAwait(false);
            // null means the body exceeded MaxResponseBytes.
            if (json is null)
            {
                return Array.Empty<Announcement>();
            }

            using var textReader = new StringReader(json);
            // With DateParseHandling.None, date-like values stay strings, so TryDate applies its
            // own UTC parsing rules.
            using var jsonReader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None };
            var root = JObject.Load(jsonReader);
            // schema_version must be the JSON integer 1 and announcements an array of at most 100
            // entries. A version too large for int throws and lands in the general catch.
            if (root["schema_version"] is not { Type: JTokenType.Integer } ||
                root.Value<int>("schema_version") != 1 ||
                root["announcements"] is not JArray items ||
                items.Count > MaxAnnouncementCount)
            {
                return Array.Empty<Announcement>();
            }

            // Any plan that RaceAccessPolicy.IsProPlan does not accept is matched against targets
            // as "guest".
            var plan = RaceAccessPolicy.IsProPlan(currentPlan) ? "pro" : "guest";
            var result = new List<Announcement>();
            // The first successfully parsed item with an id claims it, even if later filters drop
            // it, so any later item with the same id is skipped.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var token in items)
            {
                // Non-object entries in the array are skipped without logging.
                if (token is not JObject item)
                {
                    continue;
                }

                Announcement announcement;
                try
                {
                    if (!TryParseItem(item, out announcement!))
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // An exception inside one item's parsing, such as an integer too large for
                    // Value<int>, only skips that item.
                    Log.Warning(ex, "不正なアプリ内お知らせ項目を読み飛ばしました");
                    continue;
                }

                if (!seen.Add(announcement.Id) ||
                    !IsAudienceMatch(announcement, appId, parsedAppVersion, plan, now) ||
                    !AnnouncementDisplayPolicy.ShouldDisplay(announcement, settingsSnapshot, now))
                {
                    continue;
                }

                result.Add(announcement);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Timeout and caller cancellation both end here quietly; cancellation is not rethrown.
            return Array.Empty<Announcement>();
        }
        catch (Exception ex)
        {
            // Transport errors, malformed JSON and invalid UTF-8 end here and are logged once.
            Log.Warning(ex, "アプリ内お知らせの取得または解析に失敗しました。通常起動を続けます");
            return Array.Empty<Announcement>();
        }
    }

    /// <summary>上限サイズを超える応答は読み込まずに null を返す。不正な UTF-8 は例外になる。</summary>
    private static async Task<string?> ReadLimitedStringAsync(HttpContent content, CancellationToken cancellationToken)
    {
        // A declared length over the cap rejects without reading; a missing header falls through
        // to the streaming check.
        if (content.Headers.ContentLength > MaxResponseBytes)
        {
            return null;
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(chunk.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // Checked before writing, so exactly 1,048,576 bytes is accepted and one more byte
            // returns null.
            if (buffer.Length + read > MaxResponseBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        // The decoder is created with throwOnInvalidBytes set, so malformed UTF-8 throws.
        // GetBuffer avoids a copy, and the explicit length excludes unused capacity.
        return new UTF8Encoding(false, true).GetString(buffer.GetBuffer(), 0, checked((int)buffer.Length));
    }

    private static AnnouncementSettings Snapshot(AnnouncementSettings source)
    {
        // A null settings object acts as defaults: update notices on and nothing read.
        source ??= new AnnouncementSettings();
        var states = source.States ?? new Dictionary<string, AnnouncementDisplayState>(StringComparer.Ordinal);

        // Each state is a new object, so changes on either side do not reach the other. A null
        // state becomes one with no read time.
        return new AnnouncementSettings
        {
            ShowUpdateAnnouncements = source.ShowUpdateAnnouncements,
            States = states.ToDictionary(
                pair => pair.Key,
                pair => new AnnouncementDisplayState { ReadAt = pair.Value?.ReadAt },
                StringComparer.Ordinal)
        };
    }

    private static bool IsAudienceMatch(
        Announcement item,
        string appId,
        NumericAppVersion appVersion,
        string plan,
        DateTimeOffset now)
    {
        // The window is half-open, from StartsAt inclusive up to EndsAt exclusive; with no EndsAt
        // it stays open.
        if (now < item.StartsAt || (item.EndsAt.HasValue && now >= item.EndsAt.Value))
        {
            return false;
        }

        // Matching is exact and case-sensitive; parsing guarantees both lists are non-empty.
        if (!item.TargetApps.Contains(appId, StringComparer.Ordinal) ||
            !item.TargetPlans.Contains(plan, StringComparer.Ordinal))
        {
            return false;
        }

        // An app exactly at MinAppVersion is included.
        if (item.MinAppVersion.HasValue && appVersion.CompareTo(item.MinAppVersion.Value) < 0)
        {
            return false;
        }

        if (item.MaxAppVersionExclusive.HasValue && appVersion.CompareTo(item.MaxAppVersionExclusive.Value) >= 0)
        {
            return false;
        }

        return true;
    }

    private static bool TryParseItem(JObject item, out Announcement announcement)
    {
        announcement = null!;

        // Length limits count UTF-16 chars: id 128, title 200, message 4000, type 32. critical
        // must be a JSON boolean and starts_at a parseable date. target must be an object whose
        // apps and plans hold only the listed values.
        if (!TryRequiredString(item, "id", 128, out var id) ||
            !TryRequiredString(item, "title", 200, out var title) ||
            !TryRequiredString(item, "message", 4000, out var message) ||
            !TryRequiredString(item, "type", 32, out var rawType) ||
            item["critical"] is not { Type: JTokenType.Boolean } ||
            !TryDate(item["starts_at"], out var startsAt) ||
            item["target"] is not JObject target ||
            !TryStringArray(target["apps"], new[] { "nordatra-ai-keiba", "nordatra-wins" }, out var apps) ||
            !TryStringArray(target["plans"], new[] { "guest", "pro" }, out var plans))
        {
            return false;
        }

        // Any type other than these two exact, case-sensitive names rejects the item.
        var type = rawType switch
        {
            "update" => AnnouncementType.Update,
            "campaign" => AnnouncementType.Campaign,
            _ => (AnnouncementType?)null
        };
        if (type is null)
        {
            return false;
        }

        var critical = item.Value<bool>("critical");
        // A critical campaign is rejected.
        if (critical && type != AnnouncementType.Update)
        {
            return false;
        }

        DateTimeOffset? endsAt = null;
        // ends_at must be present: explicit null means open-ended, but an absent key gives a null
        // token that TryDate rejects. snooze_days and action follow the same presence rule.
        if (item["ends_at"] is not { Type: JTokenType.Null })
        {
            if (!TryDate(item["ends_at"], out var parsedEndsAt))
            {
                return false;
            }
            endsAt = parsedEndsAt;
        }
        // A start equal to the end would leave an empty window, so ends_at must be strictly later.
        if (endsAt.HasValue && endsAt <= startsAt)
        {
            return false;
        }

        // キャンペーンは終了日時を必須とする。
        if (type == AnnouncementType.Campaign && endsAt is null)
        {
            return false;
        }

        // target版は厳密な数値SemVer、min/max排他範囲だけを受け付ける。
        if (!TryOptionalVersion(target["min_app_version"], out var min) ||
            !TryOptionalVersion(target["max_app_version_exclusive"], out var maxExclusive) ||
            !TryOptionalVersion(item["target_version"], out var targetVersion) ||
            (min.HasValue && maxExclusive.HasValue && min.Value.CompareTo(maxExclusive.Value) >= 0))
        {
            // Absent version keys are allowed and mean no bound. A range where min is not below
            // maxExclusive rejects the item.
            return false;
        }

        int? snoozeDays = null;
        if (item["snooze_days"] is not { Type: JTokenType.Null })
        {
            if (item["snooze_days"] is not { Type: JTokenType.Integer })
            {
                return false;
            }
            // Zero is allowed; ShouldDisplay then shows the item again from the moment it was
            // read.
            snoozeDays = item.Value<int>("snooze_days");
            if (snoozeDays < 0)
            {
                return false;
            }
        }

        // Update notices need an upper version bound, a target version and a snooze period;
        // campaigns must carry neither of the last two.
        if (type == AnnouncementType.Update && (!maxExclusive.HasValue || !targetVersion.HasValue || !snoozeDays.HasValue))
        {
            return false;
        }
        if (type == AnnouncementType.Campaign && (targetVersion.HasValue || snoozeDays.HasValue))
        {
            return false;
        }

        AnnouncementAction? action = null;
        if (item["action"] is not { Type: JTokenType.Null })
        {
            // A non-null action must be an object with a label of at most 30 chars and an absolute
            // https url. Any other scheme rejects the whole item, not just the action.
            if (item["action"] is not JObject actionObject ||
                !TryRequiredString(actionObject, "label", 30, out var label) ||
                !TryRequiredString(actionObject, "url", 2048, out var rawUrl) ||
                !Uri.TryCreate(rawUrl, UriKind.Absolute, out var url) ||
                !string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            action = new AnnouncementAction { Label = label, Url = url };
        }

        announcement = new Announcement
        {
            Id = id,
            Type = type.Value,
            Critical = critical,
            Title = title,
            Message = message,
            Action = action,
            StartsAt = startsAt,
            EndsAt = endsAt,
            TargetApps = apps,
            TargetPlans = plans,
            MinAppVersion = min,
            MaxAppVersionExclusive = maxExclusive,
            TargetVersion = targetVersion,
            SnoozeDays = snoozeDays
        };
        return true;
    }

    private static bool TryRequiredString(JObject obj, string name, int maxLength, out string value)
    {
        value = string.Empty;
        // Numbers and booleans are not coerced, and the string is kept untrimmed.
        if (obj[name] is not { Type: JTokenType.String })
        {
            return false;
        }

        value = obj.Value<string>(name)!;
        return !string.IsNullOrWhiteSpace(value) && value.Length <= maxLength;
    }

    private static bool TryDate(JToken? token, out DateTimeOffset value)
    {
        value = default;
        // Date tokens are converted to UTC. Strings are parsed with the invariant culture, and
        // text without an offset is taken as UTC.
        if (token is { Type: JTokenType.Date })
        {
            value = token.Value<DateTimeOffset>().ToUniversalTime();
            return true;
        }
        return token is { Type: JTokenType.String } &&
            DateTimeOffset.TryParse(token.Value<string>(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out value);
    }

    private static bool TryOptionalVersion(JToken? token, out NumericAppVersion? version)
    {
        version = null;
        // Absent or null means no bound; a present value must be a string that NumericAppVersion
        // accepts.
        if (token is null or { Type: JTokenType.Null })
        {
            return true;
        }

        if (token is not { Type: JTokenType.String } ||
            !NumericAppVersion.TryParse(token.Value<string>(), out var parsed))
        {
            return false;
        }

        version = parsed;
        return true;
    }

    private static bool TryStringArray(JToken? token, IReadOnlyCollection<string> allowed, out IReadOnlyList<string> values)
    {
        values = Array.Empty<string>();
        // A missing, non-array or empty list fails, so each parsed item targets at least one app
        // and one plan.
        if (token is not JArray array || array.Count == 0)
        {
            return false;
        }

        var result = new List<string>(array.Count);
        foreach (var item in array)
        {
            if (item is not { Type: JTokenType.String })
            {
                return false;
            }
            var value = item.Value<string>()!;
            // One blank or unlisted entry rejects the whole list; duplicates are kept.
            if (string.IsNullOrWhiteSpace(value) || !allowed.Contains(value))
            {
                return false;
            }
            result.Add(value);
        }

        values = result;
        return true;
    }

}
