// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Protocol messages: progress, realtime responses, cleanup response, JV-Link event source.
namespace JvLinkWrapper.Protocol.Messages;

/// <summary>同期の進捗。</summary>
public sealed class ProgressUpdate
{
    /// <summary>処理中の DataSpec (例 "RACE")。</summary>
    public string? DataSpec { get; init; }
    /// <summary>処理中のレコード種別 (例 "RA")。</summary>
    public string? RecordSpec { get; init; }
    public string Message { get; init; } = "";
    /// <summary>全体の進捗率 (0-100)。</summary>
    public double Percentage { get; init; }
    public int ProcessedCount { get; init; }
    public int TotalCount { get; init; }
}

/// <summary>速報系取得の応答。</summary>
public interface IRealtimeResponse
{
    bool Success { get; }
    /// <summary>JV-Link の戻り値（成功時 0）。</summary>
    int ErrorCode { get; }
    string? ErrorMessage { get; }
    /// <summary>取り込んだレコード数。</summary>
    int RecordCount { get; }
}

/// <summary>速報系取得の応答の共通実装。</summary>
public class RealtimeResponse : IRealtimeResponse
{
    public bool Success { get; init; }
    public int ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public int RecordCount { get; init; }
}

/// <summary>速報出走表 (RA/SE) の応答。</summary>
public sealed class RealtimeRaceCardResponse : RealtimeResponse { }

/// <summary>速報開催情報 (WE/AV/JC/TC/CC) の応答。</summary>
public sealed class RealtimeRaceMeetingResponse : RealtimeResponse { }

/// <summary>速報馬体重 (WH) の応答。</summary>
public sealed class RealtimeHorseWeightResponse : RealtimeResponse { }

/// <summary>速報オッズ (O1-O6) の応答。</summary>
public sealed class RealtimeOddsResponse : RealtimeResponse { }

/// <summary>速報成績 (RA/SE/HR) の応答。</summary>
public sealed class RealtimeRaceResultResponse : RealtimeResponse { }

/// <summary>速報 WIN5 (WF) の応答。</summary>
public sealed class RealtimeWin5Response : RealtimeResponse
{
    /// <summary>取り込んだ WF 件数。</summary>
    public int WFCount { get; init; }
    /// <summary>WF から導いた対象レース件数。</summary>
    public int WFRaceCount { get; init; }
}

/// <summary>確定済みレースの一時レコード（WH・WE・AV・JC・TC・CC）削除と、その後のファイル縮小の応答。</summary>
public sealed class CleanupTemporaryRecordsResponse
{
    public bool Success { get; init; }
    /// <summary>JV-Link 由来の失敗なら戻り値（それ以外は null）。</summary>
    public int? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public int DeletedWhCount { get; init; }
    public int DeletedWeCount { get; init; }
    public int DeletedAvCount { get; init; }
    public int DeletedJcCount { get; init; }
    public int DeletedTcCount { get; init; }
    public int DeletedCcCount { get; init; }
    /// <summary>削除したレコード数の合計。</summary>
    public int TotalDeletedCount => DeletedWhCount + DeletedWeCount + DeletedAvCount + DeletedJcCount + DeletedTcCount + DeletedCcCount;
    /// <summary>削除後のファイル縮小 (VACUUM) の結果。実行しなかった場合は null。</summary>
    public DatabaseCompactionResult? Compaction { get; init; }
}

/// <summary>DB ファイル縮小の結果。</summary>
public sealed class DatabaseCompactionResult
{
    public bool Success { get; init; }
    public long SizeBeforeBytes { get; init; }
    public long SizeAfterBytes { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>JV-Link のイベント通知（JVWatchEvent）の1件。</summary>
public sealed class JvLinkEventArgs : EventArgs
{
    public JvLinkEventArgs(EventType eventType, string key)
    {
        EventType = eventType;
        Key = key;
    }

    public EventType EventType { get; }
    /// <summary>通知のキー（対象のレースID・開催ID等）。</summary>
    public string Key { get; }
}

/// <summary>JV-Link のイベント通知の発生源。</summary>
public interface IJvLinkEventSource
{
    event EventHandler<JvLinkEventArgs>? EventReceived;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
}
