/*
 * Holds everything produced by training-data preparation: the ML context; the train, validation
 * and test data views with the training schema; the unfitted and fitted preprocessing pipelines;
 * the transform metadata and context; the feature and label column names; the row counts; the
 * training boundary date; and the positive class ratio. Dispose only deletes the paths listed in
 * TempFiles. It does not touch the context or the data views. CategoryCount and
 * TransformedDataResult are display models. TransformedDataResult collects per-split sample rows,
 * per-column values, category counts and column statistics. It derives its total from the three
 * split counts and its config name from the metadata, falling back to an empty string. The
 * training split's category counts are a list of CategoryCount per column, while validation and
 * test use plain name-to-count dictionaries.
 */
using Microsoft.ML;
using ITransformer = Microsoft.ML.ITransformer;
using GalreMex.Services.Training.Models;

using System;
using System.Collections.Generic;
using System.IO;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.DatasetGeneration.Transformation;

namespace GalreMex.Services.Training.DataPreparation.Models
{
    /// <summary>
    /// 学習用に変換されたデータと関連付くもの一式
    /// </summary>
    public class PreparedTrainingData : IDisposable
    {
        /// <summary> MLContext </summary>
        public MLContext MlContext { get; set; }

        /// <summary>
        /// 変換済みの学習用データ
        /// </summary>
        public IDataView PreprocessedTrainData { get; set; }

        /// <summary>
        /// 変換済みの検証用データ
        /// </summary>
        public IDataView PreprocessedValidationData { get; set; }

        /// <summary>
        /// テストデータ（変換前の生データ、メトリクス計算用）
        /// </summary>
        public IDataView TestData { get; set; }

        /// <summary>
        /// トレーニングデータのスキーマ
        /// </summary>
        public DataViewSchema TrainDataSchema { get; set; }

        /// <summary> 前処理パイプライン（未学習） </summary>
        public IEstimator<ITransformer> Preprocessor { get; set; }

        /// <summary> 学習済み前処理器（Transform でデータ変換に使用） </summary>
        public ITransformer FittedPreprocessor { get; set; }

        /// <summary>
        /// 変換メタデータ（学習結果に保存する）
        /// </summary>
        public OaiDataMetadata Metadata { get; set; }

        /// <summary>
        /// 変換用コンテキスト（学習時のデータ列参照などに使用する）
        /// </summary>
        public TransformationContext TransformationContext { get; set; }

        /// <summary> 使った特徴量 </summary>
        public List<string> FeatureColumns { get; set; } = new();

        /// <summary> 目的変数の列名 </summary>
        public string LabelColumnName { get; set; } = "Label";

        /// <summary>
        /// 学習用データの件数
        /// </summary>
        public int TrainRowCount { get; set; }

        /// <summary>
        /// 検証用データの件数
        /// </summary>
        public int ValidationRowCount { get; set; }

        /// <summary>
        /// テスト用データの件数
        /// </summary>
        public int TestRowCount { get; set; }

        /// <summary>
        /// 総データ件数（参考用）
        /// </summary>
        public int TotalRowCount { get; set; }

        /// <summary>
        /// 学習データの境界日（学習に使用したデータ行に含まれる最新の RaceDate、YYYYMMDD）
        /// データが得られない場合は null
        /// </summary>
        public int? TrainingDataEndDate { get; set; }

        /// <summary>
        /// 学習データの正クラスの比率（回帰タスク等は null）
        /// </summary>
        public double? PositiveClassRatio { get; set; }

        /// <summary> 一時ファイルのリスト（削除用） </summary>
        public List<string> TempFiles { get; set; } = new();

        /// <summary>
        /// リソース解放（一時ファイル削除）
        /// </summary>
        public void Dispose()
        {
            // 一時ファイルを削除
            foreach (var tempFile in TempFiles)
            {
                // Each file gets its own try block, so one failed deletion does not stop the
                // remaining files from being removed.
                try
                {
                    // Paths that no longer exist are skipped. This means calling Dispose again, or
                    // listing a file that was already removed, causes no error.
                    if (File.Exists(tempFile))
                    {
                        // File.Delete can fail, for example with an IOException when another
                        // handle still holds the file open.
                        File.Delete(tempFile);
                    }
                }
                catch (Exception ex)
                {
                    // Deletion errors are logged as warnings with the path and are not rethrown,
                    // so disposal continues.
                    Serilog.Log.Warning(ex, "[PreparedTrainingData] 一時ファイルの削除に失敗: {FilePath}", tempFile);
                }
            }
        }
    }

    /// <summary>
    /// カテゴリ出現回数
    /// </summary>
    public class CategoryCount
    {
        /// <summary>カテゴリ</summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>出現回数</summary>
        public int Count { get; set; }
    }

    /// <summary>
    /// 変換済みデータの確認結果（表示用）
    /// </summary>
    public class TransformedDataResult
    {
        /// <summary>変換メタデータ</summary>
        public OaiDataMetadata? Metadata { get; set; }

        /// <summary>設定名（メタデータがない場合は空文字列）</summary>
        public string ConfigName => Metadata?.ConfigName ?? string.Empty;

        /// <summary>学習用データの件数</summary>
        public int TrainRowCount { get; set; }

        /// <summary>検証用データの件数</summary>
        public int ValidationRowCount { get; set; }

        /// <summary>テスト用データの件数</summary>
        public int TestRowCount { get; set; }

        /// <summary>総データ件数（参考用）</summary>
        public int TotalRowCount => TrainRowCount + ValidationRowCount + TestRowCount;

        /// <summary>学習用データのサンプル行</summary>
        public List<DatasetGeneration.Models.DatasetRow> TrainSampleRows { get; set; } = new();

        /// <summary>検証用データのサンプル行</summary>
        public List<DatasetGeneration.Models.DatasetRow> ValidationSampleRows { get; set; } = new();

        /// <summary>テストデータのサンプル行</summary>
        public List<DatasetGeneration.Models.DatasetRow> TestSampleRows { get; set; } = new();

        /// <summary>学習用データの各列の値リスト</summary>
        public Dictionary<string, List<double>> TrainColumnValues { get; set; } = new();

        /// <summary>検証用データの各列の値リスト</summary>
        public Dictionary<string, List<double>> ValidationColumnValues { get; set; } = new();

        /// <summary>テストデータの各列の値リスト</summary>
        public Dictionary<string, List<double>> TestColumnValues { get; set; } = new();

        /// <summary>学習用データのカテゴリ出現回数（Keyがカラム名）</summary>
        public Dictionary<string, List<CategoryCount>> TrainCategoryCounts { get; set; } = new();

        /// <summary>Keyがカラム名、Valueが属性String→出現回数int</summary>
        public Dictionary<string, Dictionary<string, int>> ValidationCategoryCounts { get; set; } = new();

        /// <summary>Keyがカラム名、Valueが属性String→出現回数int</summary>
        public Dictionary<string, Dictionary<string, int>> TestCategoryCounts { get; set; } = new();

        /// <summary>各列の統計情報</summary>
        public Dictionary<string, DatasetGeneration.Models.ColumnStats> ColumnStats { get; set; } = new();

        /// <summary>特徴量カラムの並び順</summary>
        public List<string> FeatureColumnOrder { get; set; } = new();
    }
}
