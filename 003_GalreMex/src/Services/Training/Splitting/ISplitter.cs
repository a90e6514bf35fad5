namespace GalreMex.Services.Training.Splitting;

/// <summary>
/// データ分割器（学習・検証・テストへの分け方）
/// </summary>
public interface ISplitter
{
    /// <summary>分割器ID（パイプライン設定の SplitterId に書かれる。例: "time-series", "random"）</summary>
    string Id { get; }
}
