// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
using System.Text.Json;
using JvLinkWrapper.Protocol;
using JvLinkWrapper.Protocol.Messages;

namespace JvLinkWrapper.Core;

/// <summary>
/// JV-Link のイベント通知 (JVWatchEvent) の発生源。スタンドインでは、監視を始めたときにデータフォルダにある
/// 変更レコード（払戻・馬体重・騎手変更・天候馬場・コース変更・出走取消・発走時刻変更）ごとに 1 件、
/// 監視中にフォルダへ加わったレコードごとに 1 件、そのレコードの主キーをキーにして通知する。
/// 同じレコードは一度だけ通知する。データフォルダが無ければ何も通知しない。
/// </summary>
public sealed class JvLinkEventSource : IJvLinkEventSource, IDisposable
{
    /// <summary>通知するレコード種別と通知の種別。</summary>
    private static readonly IReadOnlyDictionary<string, EventType> EventTypes = new Dictionary<string, EventType>(StringComparer.Ordinal)
    {
        ["HR"] = EventType.PayoutAnnounced, ["WH"] = EventType.WeightAnnounced, ["JC"] = EventType.ScheduleAnnounced,
        ["WE"] = EventType.CourseAnnounced, ["CC"] = EventType.ChangePerformanceAnnounced,
        ["AV"] = EventType.MeetingAnnounced, ["TC"] = EventType.StartTimeChange,
    };

    private readonly JvLinkStandIn _standIn;
    private readonly JvLinkCoreOptions _options;
    private readonly HashSet<string> _notified = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    private FileSystemWatcher? _watcher;

    public JvLinkEventSource(JvLinkCoreClient client, JvLinkCoreOptions options)
    {
        _standIn = client.StandIn;
        _options = options;
    }

    public event EventHandler<JvLinkEventArgs>? EventReceived;

    /// <summary>監視を始め、フォルダにある変更レコードを通知し終えたら完了する。</summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!_standIn.IsAvailable) return Task.CompletedTask;
        lock (_lock)
        {
            if (_watcher != null) return Task.CompletedTask;
            _watcher = new FileSystemWatcher(_options.DataDirectory!, "*.json");
            _watcher.Created += OnFileChanged;
            _watcher.Changed += OnFileChanged;
            _watcher.EnableRaisingEvents = true;
        }
        return Task.Run(() =>
        {
            foreach (var recordSpec in EventTypes.Keys) Raise(recordSpec);
        }, cancellationToken);
    }

    public Task StopAsync()
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        var recordSpec = Path.GetFileNameWithoutExtension(e.Name);
        if (recordSpec == null || !EventTypes.ContainsKey(recordSpec)) return;
        try
        {
            Raise(recordSpec);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // 書き込み途中のファイルは読めない。書き終わりの変更通知で読み直す。
        }
    }

    /// <summary>種別のレコードのうち、まだ通知していないものを通知する。</summary>
    private void Raise(string recordSpec)
    {
        foreach (var record in _standIn.Read(recordSpec))
        {
            lock (_lock)
            {
                if (_watcher == null || !_notified.Add(recordSpec + ":" + record.Id)) continue;
            }
            EventReceived?.Invoke(this, new JvLinkEventArgs(EventTypes[recordSpec], record.Id));
        }
    }
}
