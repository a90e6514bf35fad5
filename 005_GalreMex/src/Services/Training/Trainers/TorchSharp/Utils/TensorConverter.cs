/*
 * Converts between ML.NET data views and TorchSharp tensors. Both readers check the named columns
 * against the schema, walk a row cursor, and expand each feature vector to a dense float array.
 * They then copy the rows into one flat buffer and wrap it as a [rows, width] tensor. FromDataView
 * also returns a matching one-dimensional label tensor. ToDataViewWithPredictions runs the other
 * way: it pairs each feature row, in cursor order, with the prediction at the same index, fills in
 * Score, Probability and PredictedLabel according to the task type, and loads the records back
 * into a data view.
 */
using Microsoft.ML;
using Microsoft.ML.Data;
using GalreMex.Services.Training.Models;
using TorchSharp;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Utils;

/// <summary>
/// ML.NET IDataView と TorchSharp Tensor の相互変換ユーティリティ
/// </summary>
public static class TensorConverter
{
    /// <summary>
    /// IDataViewからTensorに変換
    /// </summary>
    /// <param name="dataView">入力データ</param>
    /// <param name="featureColumnName">特徴量カラム名（デフォルト: "Features"）</param>
    /// <param name="labelColumnName">ラベルカラム名（デフォルト: "Label"）</param>
    /// <returns>特徴量Tensor, ラベルTensor</returns>
    /// <exception cref="ArgumentException">指定されたカラムが見つからない場合</exception>
    /// <exception cref="InvalidOperationException">データが空の場合</exception>
    public static (torch.Tensor Features, torch.Tensor Labels) FromDataView(
        IDataView dataView,
        string featureColumnName = "Features",
        string labelColumnName = "Label")
    {
        // Rows are buffered as separate arrays because the row count is unknown until the cursor
        // has been read to the end.
        var features = new List<float[]>();
        var labels = new List<float>();

        var schema = dataView.Schema;
        var featureColumn = schema.GetColumnOrNull(featureColumnName);
        var labelColumn = schema.GetColumnOrNull(labelColumnName);

        // Both columns are checked before a cursor is opened, so a bad name fails with
        // ArgumentException and no data is read.
        if (featureColumn == null)
        {
            throw new ArgumentException($"Feature column '{featureColumnName}' not found in schema.");
        }
        if (labelColumn == null)
        {
            throw new ArgumentException($"Label column '{labelColumnName}' not found in schema.");
        }

        // ML.NET IDataViewから直接データを読み込む
        using var cursor = dataView.GetRowCursor([featureColumn.Value, labelColumn.Value]);
        // A getter can only be created for a column that was passed to GetRowCursor, which is why
        // both columns are requested together.
        var featureGetter = cursor.GetGetter<VBuffer<float>>(featureColumn.Value);

        // label列の型に応じたgetterを準備
        Func<float> labelGetter;
        // The label type is checked once, outside the row loop, so each row pays for only one
        // delegate call and no per-row type test.
        if (labelColumn.Value.Type == NumberDataViewType.Single)
        {
            var floatGetter = cursor.GetGetter<float>(labelColumn.Value);
            labelGetter = () =>
            {
                float val = 0f;
                floatGetter(ref val);
                return val;
            };
        }
        else if (labelColumn.Value.Type == BooleanDataViewType.Instance)
        {
            // Boolean labels become 1f for true and 0f for false, which gives the label tensor one
            // numeric form for both label types.
            var boolGetter = cursor.GetGetter<bool>(labelColumn.Value);
            labelGetter = () =>
            {
                bool val = false;
                boolGetter(ref val);
                return val ? 1f : 0f;
            };
        }
        else
        {
            // Any label type other than Single or Boolean goes through the same float getter as
            // the Single branch.
            var floatGetter = cursor.GetGetter<float>(labelColumn.Value);
            labelGetter = () =>
            {
                float val = 0f;
                floatGetter(ref val);
                return val;
            };
        }

        while (cursor.MoveNext())
        {
            // A fresh default buffer is used for every row, and DenseValues writes out implicit
            // zeros of a sparse vector, so each stored array has the vector's full length.
            var featureBuffer = default(VBuffer<float>);
            featureGetter(ref featureBuffer);
            features.Add(featureBuffer.DenseValues().ToArray());
            // The label is read after the feature getter on the same cursor position, which keeps
            // features[i] and labels[i] from the same row.
            labels.Add(labelGetter());
        }

        // An empty view would leave features[0] below undefined, so it is rejected here.
        if (features.Count == 0)
        {
            throw new InvalidOperationException("No data found in DataView.");
        }

        // 配列をTensorに変換
        int batchSize = features.Count;
        // The width comes from the first row only. Array.Copy throws if a later row is shorter,
        // and values past this width in a longer row are dropped.
        int featureDim = features[0].Length;

        // 2次元配列をフラットな1次元配列に変換
        var flatFeatures = new float[batchSize * featureDim];
        for (int i = 0; i < batchSize; i++)
        {
            // Rows are laid out row-major: with width 4, row 2 starts at offset 8 and fills
            // offsets 8 to 11.
            Array.Copy(features[i], 0, flatFeatures, i * featureDim, featureDim);
        }

        // The flat buffer is reshaped to [rows, width]; for example, 3 rows of 4 features give a
        // 3×4 tensor.
        var featureTensor = torch.tensor(flatFeatures, new long[] { batchSize, featureDim });
        // Labels form a one-dimensional tensor whose length equals the first dimension of the
        // feature tensor.
        var labelTensor = torch.tensor(labels.ToArray(), new long[] { batchSize });

        return (featureTensor, labelTensor);
    }

    /// <summary>
    /// IDataViewから特徴量のみをTensorに変換（ラベルなし推論用）
    /// </summary>
    /// <param name="dataView">入力データ</param>
    /// <param name="featureColumnName">特徴量カラム名（デフォルト: "Features"）</param>
    /// <returns>特徴量Tensor</returns>
    /// <exception cref="ArgumentException">指定されたカラムが見つからない場合</exception>
    /// <exception cref="InvalidOperationException">データが空の場合</exception>
    public static torch.Tensor ExtractFeatures(IDataView dataView, string featureColumnName = "Features")
    {
        var features = new List<float[]>();

        var schema = dataView.Schema;
        var featureColumn = schema.GetColumnOrNull(featureColumnName);

        if (featureColumn == null)
        {
            throw new ArgumentException($"Feature column '{featureColumnName}' not found in schema.");
        }

        // ML.NET IDataViewから直接データを読み込む
        using var cursor = dataView.GetRowCursor([featureColumn.Value]);
        // Only the feature column is opened, so a view with no label column works here.
        var featureGetter = cursor.GetGetter<VBuffer<float>>(featureColumn.Value);

        while (cursor.MoveNext())
        {
            var featureBuffer = default(VBuffer<float>);
            featureGetter(ref featureBuffer);
            features.Add(featureBuffer.DenseValues().ToArray());
        }

        // An empty view is rejected for the same reason as in FromDataView.
        if (features.Count == 0)
        {
            throw new InvalidOperationException("No data found in DataView.");
        }

        // 配列をTensorに変換
        int batchSize = features.Count;
        int featureDim = features[0].Length;

        // 2次元配列をフラットな1次元配列に変換
        var flatFeatures = new float[batchSize * featureDim];
        // The rows are flattened the same way as in FromDataView, so the two methods give the same
        // layout for the same features.
        for (int i = 0; i < batchSize; i++)
        {
            Array.Copy(features[i], 0, flatFeatures, i * featureDim, featureDim);
        }

        return torch.tensor(flatFeatures, new long[] { batchSize, featureDim });
    }

    /// <summary>
    /// 予測結果を含むIDataViewに変換
    /// タスク種別に応じた適切な予測ラベルを設定
    ///
    /// 予測値の変換ルール：
    /// - 分類: 予測値は生の出力（シグモイド適用前）
    ///   → Score = predicted, Probability = sigmoid(predicted), Label = (Probability > 0.5)
    /// - 回帰: 予測値はそのまま（実数、負値も有効）
    ///   → Score = predicted, Probability = predicted, Label = false
    /// </summary>
    /// <param name="mlContext">MLContext</param>
    /// <param name="originalData">元のデータ</param>
    /// <param name="predictions">予測結果</param>
    /// <param name="taskType">タスク種別（分類/回帰）</param>
    /// <param name="featureColumnName">特徴量カラム名（デフォルト: "Features"）</param>
    /// <returns>予測結果付きIDataView</returns>
    /// <exception cref="ArgumentException">指定されたカラムが見つからない場合</exception>
    public static IDataView ToDataViewWithPredictions(
        MLContext mlContext,
        IDataView originalData,
        torch.Tensor predictions,
        TaskType taskType,
        string featureColumnName = "Features")
    {
        var results = new List<PredictionResult>();

        // 予測テンソルをfloat配列に変換
        float[] predArray = predictions.data<float>().ToArray();

        // The features are read again from the original data so each result record carries its
        // input vector next to its prediction.
        var schema = originalData.Schema;
        var featureColumn = schema.GetColumnOrNull(featureColumnName);

        if (featureColumn == null)
        {
            throw new ArgumentException($"Feature column '{featureColumnName}' not found in schema.");
        }

        // ML.NET IDataViewから特徴量のみを読み込む
        using var cursor = originalData.GetRowCursor([featureColumn.Value]);
        var featureGetter = cursor.GetGetter<VBuffer<float>>(featureColumn.Value);

        int idx = 0;
        // The loop stops at whichever runs out first, the rows or the predictions. With 5 rows and
        // 3 predictions, only 3 records are produced.
        while (cursor.MoveNext() && idx < predArray.Length)
        {
            var featureBuffer = default(VBuffer<float>);
            featureGetter(ref featureBuffer);
            var features = featureBuffer.DenseValues().ToArray();

            // Predictions are matched to rows by position only, so the tensor must be in the
            // view's cursor order.
            float rawPred = predArray[idx];
            float score = rawPred;

            // タスク種別に応じて変換ルールを適用
            float probability;
            bool predictedLabel;

            // Only BinaryClassification gets the sigmoid. Every other task type takes the
            // pass-through branch.
            if (taskType == TaskType.BinaryClassification)
            {
                // 分類: 予測値にシグモイドを適用して確率に変換
                // Probability = sigmoid(predicted), Label = (Probability > 0.5)
                probability = Sigmoid(rawPred);
                // The threshold is strict. A raw value of 0 gives probability 0.5 and label false;
                // a raw value of 2 gives about 0.881 and label true.
                predictedLabel = probability > 0.5f;
            }
            else
            {
                // 回帰: 予測値はそのまま（負値も有効）
                probability = rawPred;
                // For pass-through tasks, Probability just repeats the raw value, which may be
                // negative or above 1.
                predictedLabel = false; // 回帰ではラベル判定なし
            }

            results.Add(new PredictionResult
            {
                Features = features,
                Score = score,
                Probability = probability,
                PredictedLabel = predictedLabel
            });
            idx++;
        }

        // LoadFromEnumerable builds the schema from PredictionResult's public properties; the
        // VectorType attribute without a size makes Features a variable-length vector column.
        return mlContext.Data.LoadFromEnumerable(results);
    }

    /// <summary>
    /// シグモイド関数
    /// </summary>
    private static float Sigmoid(float x)
    {
        // Very negative inputs make MathF.Exp(-x) reach infinity, giving 0. Very positive inputs
        // make it reach 0, giving 1. So the result stays within 0 to 1.
        return 1f / (1f + MathF.Exp(-x));
    }

    /// <summary>
    /// 予測結果クラス（IDataView変換用）
    /// 分類: Score=予測値そのまま, Probability=sigmoid済み（0.0～1.0）
    /// 回帰: Score/Probability=そのまま（負値も有効）
    /// </summary>
    public class PredictionResult
    {
        /// <summary>
        /// 特徴量（必須: ML.NETのスキーマ解決のため）
        /// </summary>
        [VectorType]
        public float[] Features { get; set; } = [];

        /// <summary>
        /// 予測スコア
        /// 分類・回帰とも予測値そのまま
        /// </summary>
        public float Score { get; set; }

        /// <summary>
        /// 予測確率
        /// 分類: Score にシグモイドを適用した値（0.0～1.0）
        /// 回帰: Score と同一（そのまま）
        /// </summary>
        public float Probability { get; set; }

        /// <summary>
        /// 予測ラベル
        /// 分類: Probability > 0.5
        /// 回帰: 未使用（常にfalse）
        /// </summary>
        public bool PredictedLabel { get; set; }
    }
}
