/*
 * Allows exact resumption only when both contracts are version 1, this contract's three hash
 * strings are each 64 characters long, and all four properties match by record value equality.
 */
namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータ空間の再開契約。
/// 学習対象データ、条件、runtime が一致した場合だけ厳密再開を許可する。
/// </summary>
public sealed record TuningResumeContract
{
    public int Version { get; init; }
    public string DatasetSha256 { get; init; } = string.Empty;
    public string ConditionsSha256 { get; init; } = string.Empty;
    public string RuntimeVersion { get; init; } = string.Empty;

    public bool Matches(TuningResumeContract? current)
    {
        if (Version != 1 || current?.Version != 1) return false;
        // Only this instance's lengths are checked; Equals then requires the current contract's
        // strings to match them exactly.
        if (DatasetSha256?.Length != 64 || ConditionsSha256?.Length != 64 || RuntimeVersion?.Length != 64) return false;
        return Equals(current);
    }
}
