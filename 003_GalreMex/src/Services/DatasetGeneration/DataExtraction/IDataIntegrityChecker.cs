using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

/// <summary>
/// 過去走取得時のデータ整合性チェックを行うサービスのインターフェース。
/// </summary>
public interface IDataIntegrityChecker
{
    /// <summary>
    /// SEとCKレコードのマッピング前チェック。
    /// SE に存在しない馬番の CK レコードが存在する場合に警告を生成する。
    /// </summary>
    Task<IntegrityCheckResult> CheckSeCkMappingAsync(
        string kettoNum,
        string raceId,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// 過去走取得の整合性チェック（SE にレコードがない分は警告扱い）。
    /// </summary>
    Task<IntegrityCheckResult> CheckPastRaceIntegrityAsync(
        string kettoNum,
        string currentRaceId,
        int requestedCount,
        int foundCount,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// 過去走取得の整合性を検証する（要求件数 vs 発見件数）。
    /// </summary>
    Task<IntegrityCheckResult> ValidatePastRaceIntegrity(
        string kettoNum,
        int requestedCount,
        int foundCount,
        int? registeredCount
    );
}

/// <summary>
/// SE 内に存在しない件数を警告に含めるかの区別を表すフラグ列挙型。
/// </summary>
[Flags]
public enum IntegrityWarningReason
{
    /// <summary>
    /// Zero means no warning; the other values are single bits so reasons can be combined.
    /// </summary>
    None = 0,

    /// <summary>SE に存在しない件数が含まれる場合の警告（CK は存在するが SE が未取得）。</summary>
    MissingPastRaces = 1 << 0,

    /// <summary>CK の件数と要求件数が一致しない場合の警告。</summary>
    CountMismatch = 1 << 1,

    /// <summary>その他の不明な整合性問題。</summary>
    Unknown = 1 << 2,
}
