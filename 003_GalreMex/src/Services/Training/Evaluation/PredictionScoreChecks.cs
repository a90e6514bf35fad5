using Microsoft.ML;
using Serilog;

namespace GalreMex.Services.Training.Evaluation;

/// <summary>
/// 予測結果の数値健全性を判定する（内部用）。
/// </summary>
/// <remarks>
/// 学習が発散すると予測値が NaN / ∞ になるが、ML.NET は例外を投げず診断文字列を返すだけのため、
/// 実行は成功したように見えてログに無意味な診断だけが残る（サイレント成功）。
/// 呼び出し側（チューナー・最終モデル学習の双方）で同じ判定を使えるよう集約する。
/// </remarks>
internal static class PredictionScoreChecks
{
    /// <summary>
    /// 予測データが単一の float スカラー <c>Score</c> 列を持ち、その値に NaN / ∞ を含むかを返す。
    /// <c>Score</c> 列を持たない・float でない場合は判定材料がないため <c>false</c> を返す。
    /// </summary>
    public static bool ContainsNonFiniteScore(IDataView predictions)
    {
        var column = predictions.Schema.GetColumnOrNull("Score");
        // A missing column gives null here, which also differs from typeof(float), so both cases
        // return false with no exception.
        if (column?.Type.RawType != typeof(float))
        {
            Log.Debug("[PredictionScoreChecks] 単一の float の Score 列が無いため、予測の NaN / ∞ を判定しません");
            return false;
        }

        using var cursor = predictions.GetRowCursor(new[] { column.Value });
        var getter = cursor.GetGetter<float>(column.Value);
        var value = 0f;
        // Stops at the first NaN or infinity; an empty view returns false.
        while (cursor.MoveNext())
        {
            getter(ref value);
            if (!float.IsFinite(value))
            {
                return true;
            }
        }

        return false;
    }
}
