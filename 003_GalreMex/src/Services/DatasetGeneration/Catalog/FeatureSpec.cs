/*
 * Describes one feature column: its key, its scale, separate extractors for training and serving,
 * four property flags and a missing-value test. The constructor stores the arguments as given.
 * Only isMissing has a default: when omitted it becomes IsNull. All properties are read-only, so a
 * spec cannot change after construction.
 */
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Catalog;

/// <summary>
/// 特徴量カタログの1列の定義。学習時と推論時の値の取り出し方、尺度、性質フラグ、欠損規則を持つ。
/// </summary>
/// <remarks>
/// キー・尺度・4つのフラグはカタログ版 (CatalogVersion) のハッシュに含まれる。
/// </remarks>
public sealed class FeatureSpec
{
   /// <param name="key">列キー</param>
   /// <param name="scale">尺度</param>
   /// <param name="extractTrain">学習時の値抽出</param>
   /// <param name="extractServe">推論時の値抽出</param>
   /// <param name="isIdentifier">識別子列（学習の入力にしない）か</param>
   /// <param name="isPostRace">レース後に確定する値か</param>
   /// <param name="usesHorseWeight">当日の馬体重を使うか</param>
   /// <param name="isOdds">オッズ列か</param>
   /// <param name="isMissing">欠損判定。省略時は null を欠損とする</param>
   public FeatureSpec(
      string key,
      ScaleType scale,
      Func<TrainFeatureContext, object?> extractTrain,
      Func<ServeFeatureContext, object?> extractServe,
      bool isIdentifier = false,
      bool isPostRace = false,
      bool usesHorseWeight = false,
      bool isOdds = false,
      Func<object?, bool>? isMissing = null)
   {
      Key = key;
      Scale = scale;
      ExtractTrain = extractTrain;
      ExtractServe = extractServe;
      IsIdentifier = isIdentifier;
      IsPostRace = isPostRace;
      UsesHorseWeight = usesHorseWeight;
      IsOdds = isOdds;
      // With the default test only null counts as missing, so a 0 or a boxed NaN counts as present
      // unless a custom predicate is supplied.
      IsMissing = isMissing ?? IsNull;
   }

   /// <summary>列キー</summary>
   public string Key { get; }

   /// <summary>尺度</summary>
   public ScaleType Scale { get; }

   /// <summary>学習時の値抽出</summary>
   public Func<TrainFeatureContext, object?> ExtractTrain { get; }

   /// <summary>推論時の値抽出</summary>
   public Func<ServeFeatureContext, object?> ExtractServe { get; }

   /// <summary>欠損判定（true なら欠損）</summary>
   public Func<object?, bool> IsMissing { get; }

   /// <summary>識別子列か</summary>
   public bool IsIdentifier { get; }

   /// <summary>レース後に確定する値か</summary>
   public bool IsPostRace { get; }

   /// <summary>当日の馬体重（SE.BaTaijyu、WH フォールバック）を使うか</summary>
   public bool UsesHorseWeight { get; }

   /// <summary>オッズ列か</summary>
   public bool IsOdds { get; }

   private static bool IsNull(object? value) => value is null;
}
