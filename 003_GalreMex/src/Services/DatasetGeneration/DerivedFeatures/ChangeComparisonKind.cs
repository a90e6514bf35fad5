/*
 * Selects how a change derived feature compares a value with earlier races.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public enum ChangeComparisonKind
{
    /// <summary>初出時点の値（特徴量生成に使う即前走との diff）。変化演算子の基本の固定用途。</summary>
    FirstValue,

    /// <summary>直前走との差が出るかどうか（factorKey ベースの汎用比較）。</summary>
    DiffersFromPrevious,

    /// <summary>直前走との数値差（double 列限定）。</summary>
    NumericDiff,
}
