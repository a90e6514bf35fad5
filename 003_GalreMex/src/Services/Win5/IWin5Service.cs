using GalreMex.Services.Win5.Models;

namespace GalreMex.Services.Win5;

/// <summary>WIN5 のデータ供給 (<see cref="Win5Service"/>)。</summary>
public interface IWin5Service
{
    /// <summary>WIN5 のある開催日 (yyyyMMdd)。</summary>
    IReadOnlyList<string> GetAvailableWin5Dates();

    /// <summary>指定日の WIN5 情報。無ければ null。</summary>
    Win5Info? GetWin5Info(string date);

    /// <summary>速報の WIN5 情報を取り込む。</summary>
    Task<(bool Success, int? SocketErrorCode)> SyncRealtimeWin5Async(string date, CancellationToken cancellationToken = default);

    /// <summary>WIN5 対象レースの速報成績を取り込む。</summary>
    Task<(bool Success, int? SocketErrorCode)> SyncRealtimeRaceResultAsync(string date, CancellationToken cancellationToken = default);
}
