// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
namespace JvLinkWrapper.Core;

/// <summary>JVOpen に渡す蓄積系データ種別。</summary>
public enum JvDataSpec
{
    Race,
    Diff,
    BlodDiff,
    WoodChip,
    Slop,
    Toku,
    O1,
    O2,
    O3,
    O4,
    O5,
    O6,
}

/// <summary>データ種別ごとの既定設定。</summary>
public sealed record DataSpecConfig(JvDataSpec Spec, string DataSpec, IReadOnlyList<string> RecordSpecs);

/// <summary>データ種別の既定設定（DataSpec 文字列と含まれるレコード種別）。</summary>
public static class DefaultDataSpecConfigs
{
    private static readonly IReadOnlyDictionary<JvDataSpec, DataSpecConfig> Configs = new Dictionary<JvDataSpec, DataSpecConfig>
    {
        [JvDataSpec.Race] = new(JvDataSpec.Race, "RACE", new[] { "RA", "SE", "HR", "O1", "O2", "O3", "O4", "O5", "O6", "JG", "WF" }),
        [JvDataSpec.Diff] = new(JvDataSpec.Diff, "DIFN", new[] { "UM", "KS", "CH", "HN", "CK" }),
        [JvDataSpec.BlodDiff] = new(JvDataSpec.BlodDiff, "BLDN", new[] { "BT" }),
        [JvDataSpec.WoodChip] = new(JvDataSpec.WoodChip, "WOOD", new[] { "WC" }),
        [JvDataSpec.Slop] = new(JvDataSpec.Slop, "SLOP", new[] { "HC" }),
        [JvDataSpec.Toku] = new(JvDataSpec.Toku, "TOKU", new[] { "TK" }),
        [JvDataSpec.O1] = new(JvDataSpec.O1, "O1", new[] { "O1" }),
        [JvDataSpec.O2] = new(JvDataSpec.O2, "O2", new[] { "O2" }),
        [JvDataSpec.O3] = new(JvDataSpec.O3, "O3", new[] { "O3" }),
        [JvDataSpec.O4] = new(JvDataSpec.O4, "O4", new[] { "O4" }),
        [JvDataSpec.O5] = new(JvDataSpec.O5, "O5", new[] { "O5" }),
        [JvDataSpec.O6] = new(JvDataSpec.O6, "O6", new[] { "O6" }),
    };

    public static DataSpecConfig For(JvDataSpec spec) => Configs[spec];
}
