namespace GalreMex.Services.DatasetGeneration.Models;

/// <summary>
/// データセット生成の進捗
/// </summary>
public class GenerationProgress
{
    /// <summary>現在のフェーズ</summary>
    public GenerationPhase Phase { get; set; }

    /// <summary>全体進捗率（0-100）</summary>
    public int OverallProgress { get; set; }

    /// <summary>処理済みレコード数</summary>
    public int ProcessedRecords { get; set; }

    /// <summary>総レコード数</summary>
    public int TotalRecords { get; set; }

    /// <summary>現在処理中のアイテム</summary>
    public string? CurrentItem { get; set; }

    /// <summary>エラーメッセージ（Failedフェーズ時）</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>整合性警告により除外したレース数</summary>
    public int IntegrityWarningCount { get; set; }

    /// <summary>整合性警告の理由別件数（なければ null）</summary>
    public IntegrityWarningSummary? IntegrityWarnings { get; set; }

    /// <summary>この進捗を報告した時刻</summary>
    public DateTime StartTime { get; set; }
}
