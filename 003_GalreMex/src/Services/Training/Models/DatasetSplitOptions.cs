/*
 * Holds the train and validation ratios and the split mode. The test share is whatever those two
 * leave, and Validate checks the ratios before they are used.
 */
namespace GalreMex.Services.Training.Models;

/// <summary>
/// データセットの訓練・検証・テスト分割オプション
/// </summary>
public class DatasetSplitOptions
{
    /// <summary>訓練データ比率</summary>
    public float TrainRatio { get; set; } = 0.8f;

    /// <summary>検証データ比率</summary>
    public float ValidationRatio { get; set; } = 0.1f;

    /// <summary>テストデータ比率（残り全部）</summary>
    public float TestRatio => 1.0f - TrainRatio - ValidationRatio;

    /// <summary>日付順に分割するか（false ならレースIDのハッシュで分割）</summary>
    public bool UseTimeSeriesSplit { get; set; } = true;

    /// <summary>ハッシュ分割のシード</summary>
    public int RandomSeed { get; set; } = 42;

    /// <summary>
    /// 比率を検証する。問題なければ null、あればエラーメッセージ
    /// </summary>
    public string? Validate()
    {
        // Rejects NaN, infinity and out-of-range values. Validation may be 0, so a split with only
        // train and test passes.
        if (!float.IsFinite(TrainRatio) || !float.IsFinite(ValidationRatio) ||
            TrainRatio <= 0 || TrainRatio >= 1 || ValidationRatio < 0 || ValidationRatio >= 1)
        {
            return "訓練データの比率は0より大きく1未満、検証データの比率は0以上1未満で指定してください。";
        }

        // float の丸めで 0.9 + 0.1 が 1 をわずかに超えることがあるため許容幅を持たせる
        if (TrainRatio + ValidationRatio > 1.0f + 1e-6f)
        {
            return "訓練データと検証データの比率の合計は1以下にしてください。";
        }

        // Null means valid. For example, 0.8 and 0.1 pass and leave 0.1 for test.
        return null;
    }
}
