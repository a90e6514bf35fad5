/*
 * Maps a numeric column to a bin number using equal-frequency edges learned in Fit from the sorted
 * non-missing values, with negative and positive infinity at the ends. Transform finds the bin
 * with FindBinIndex. A missing value goes to the bin of the imputed raw value, or to bin 0, and a
 * 0/1 missing column is added under MissingFlag. GetStats and SetStats carry the edges, mean and
 * strategy, so a restored instance bins the same way.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// ビニング（分位点ベース）変換器
/// </summary>
/// <remarks>
/// 分位点ベースのビニング方式を採用：
/// 各ビンに均等数のサンプルを配置（等頻度ビニング）
/// これにより、データの分布に関わらず各ビンが統計的に同等の信頼度を持つ
///
/// 本クラスは欠損値補完戦略をコンストラクタ引数として受け取る。
/// 欠損値は補完値に対応するビンに割り当て、欠損フラグ列戦略の場合はフラグ列を追加する。
/// 補完戦略と平均値の統計値は ColumnStats に永続化される。
/// </remarks>
public class BinningTransformer : BaseNumericTransformer
{
    private List<double> _binEdges = new();
    private int _numBins = 10;

    public BinningTransformer(int numBins = 10, MissingValueStrategy? missingValueStrategy = null)
    {
        // A numBins of 0 or 1 throws before any field is set.
        if (numBins < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(numBins), $"ビン数は2以上を指定してください: {numBins}");
        }
        _numBins = numBins;
        _missingValueStrategy = missingValueStrategy;
    }

    public override TransformationType Type => TransformationType.Binning;

    public override void Fit(IEnumerable<object> values, string columnName)
    {
        _columnName = columnName;

        // 数値に変換して欠損値除去
        var numericValues = values
            .Select(ConvertToDouble)
            .Where(v => !double.IsNaN(v))
            .OrderBy(v => v)
            .ToList();

        // 欠損値補完用の平均値
        _mean = NumericMissingValueImputer.ComputeMean(numericValues);

        if (numericValues.Count == 0)
        {
            // データがない場合は均等分割
            _binEdges = Enumerable.Range(0, _numBins + 1).Select(i => (double)i).ToList();
            _isFitted = true;
            return;
        }

        // 等頻度ビニング（分位点ベース）
        _binEdges = new List<double> { double.NegativeInfinity };

        for (int i = 1; i < _numBins; i++)
        {
            // 位置ベースで分割点を決定（等頻度を保証）
            int splitIndex = (int)((double)i / _numBins * (numericValues.Count - 1));
            // For sorted values 1..10 and 4 bins, the split indexes are (int)(0.25*9)=2,
            // (int)(0.5*9)=4 and (int)(0.75*9)=6. That gives edges -inf, 3, 5, 7, +inf.
            double edge = numericValues[splitIndex];

            // 重複する値の処理：前の端点と同じ値が連続する場合はスキップ
            if (_binEdges.Count == 0 || edge > _binEdges[_binEdges.Count - 1])
            {
                // An edge is added only if it is strictly greater than the previous one, so
                // repeated values merge cut points and fewer than numBins bins can result. If
                // every value is 4, the edges are -inf, 4, +inf and only bins 0 and 1 exist.
                _binEdges.Add(edge);
            }
            // 重複している場合は前の端点をそのまま使用（ビン内の値は同じ）
        }

        _binEdges.Add(double.PositiveInfinity);

        _isFitted = true;
    }

    public override double[] Transform(object value)
    {
        ValidateFitted();

        double numericValue = ConvertToDouble(value);
        bool isMissing = double.IsNaN(numericValue);

        // 欠損値の扱い:
        //   - 欠損フラグ列戦略では、ビン番号には補完値に対応するビンを使い、
        //     欠損フラグ 1.0 を追加する (二重報告だが2次元で常に一貫)。
        //   - ゼロ/平均補完では、補完値のビンを使う (なければビン0)。
        double binIndex;
        if (isMissing)
        {
            double? imputed = ResolveImputedRawValue();
            // The imputed value is binned with the same edges as a real value. If no imputed value
            // is resolved, the row goes to bin 0.
            binIndex = imputed.HasValue ? FindBinIndex(imputed.Value) : 0.0;
        }
        else
        {
            binIndex = FindBinIndex(numericValue);
        }

        if (IsMissingFlagEnabled)
        {
            return new[] { binIndex, isMissing ? 1.0 : 0.0 };
        }

        return new[] { binIndex };
    }

    /// <summary>
    /// Bins are half-open [edge i, edge i+1). With edges -inf, 3, 5, 7, +inf, the value 5 goes to
    /// bin 2 and 4.9 goes to bin 1. A value that no range holds, such as +inf, falls through to the
    /// last bin.
    /// </summary>
    private double FindBinIndex(double numericValue)
    {
        for (int i = 0; i < _binEdges.Count - 1; i++)
        {
            if (numericValue >= _binEdges[i] && numericValue < _binEdges[i + 1])
            {
                return i;
            }
        }

        // 最後のビンに含める
        return _binEdges.Count - 2;
    }

    public override string[] GetOutputColumnNames(string inputColumnName)
    {
        if (!IsMissingFlagEnabled)
        {
            return new[] { $"{inputColumnName}_bin" };
        }
        return new[] { $"{inputColumnName}_bin", $"{inputColumnName}_missing" };
    }

    public override ColumnStats GetStats()
    {
        return new ColumnStats
        {
            TransformationType = TransformationType.Binning,
            BinEdges = new List<double>(_binEdges),
            Mean = _mean,
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };
    }

    public override void SetStats(ColumnStats stats)
    {
        _binEdges = stats.BinEdges ?? new List<double>();
        // If no mean was stored, the restored mean is 0 rather than null.
        _mean = stats.Mean ?? 0.0;
        _missingValueStrategy = MissingValueStrategyExtensions.ParseMissingValueStrategy(stats.MissingValueStrategy);
        
        if (stats.OutputColumnNames is { Count: > 0 })
        {
            // Removing "_bin" from the first stored output name recovers the input name used by
            // GetOutputColumnNames.
            _columnName = stats.OutputColumnNames[0].Replace("_bin", "");
        }
        
        _isFitted = true;
    }
}
