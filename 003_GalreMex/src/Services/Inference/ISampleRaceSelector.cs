using JvLinkWrapper.Models;

namespace GalreMex.Services.Inference;

/// <summary>
/// サンプル推論・プレビューに使うレースを自動で選ぶ。
/// </summary>
public interface ISampleRaceSelector
{
    /// <summary>
    /// 最新の確定済みレース日・確定済み・出走馬ありのレースを自動選択する。
    /// 該当レースがない場合や取得に失敗した場合は <c>null</c>。
    /// </summary>
    Task<RA?> SelectAutoSampleRaceAsync(CancellationToken cancellationToken = default);
}
