/*
 * Declares the two operations the maintenance screen runs and the three-state progress of the
 * specification checklist.
 */
namespace Nordatra.WpfFoundation.ViewModels;

/// <summary>保守画面で実行する2モード。</summary>
public enum MaintenanceOperation
{
    /// <summary>セットアップを取り直す。</summary>
    ReSetup,

    /// <summary>再構築する。</summary>
    Rebuild,
}

/// <summary>
/// 仕様書の確認状況。
/// </summary>
public enum SetupSpecChecklistStatus
{
    Pending,
    InProgress,
    Done,
}
