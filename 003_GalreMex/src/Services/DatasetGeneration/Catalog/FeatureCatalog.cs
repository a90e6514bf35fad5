/*
 * Indexes the spec list built in the other part of this class and exposes it to both training and
 * serving. Static fields compute, once, a first-wins lookup dictionary, the key list in entry
 * order, and the identifier and horse-weight key lists. Every extraction and missing-value check
 * goes through Get, which throws for unknown keys. Validate reports catalog problems without
 * throwing. ComputeCatalogVersion hashes the spec attributes, the behavioral version constants and
 * any derived or imported definitions into a lowercase hex SHA-256 string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JvLinkWrapper.Models;
using GalreMex.Services;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;

namespace GalreMex.Services.DatasetGeneration.Catalog;

/// <summary>
/// 生の特徴量カタログ。
/// 学習 (ExtractTrain) と推論 (ExtractServe) の双方から参照される唯一の真実の供給源。
/// </summary>
public static partial class FeatureCatalog
{
   /// <summary>
   /// 騎手コードの未確定プレースホルダ。
   /// </summary>
   internal const string KishuCdSentinel = "00000";

   /// <summary>
   /// 特徴量の取り出し方・尺度分類を変更した場合にインクリメントする。
   /// </summary>
   private const int BehavioralVersion = 6;

   /// <summary>
   /// 派生特徴量エンジンの挙動変更時にインクリメントする。
   /// </summary>
   private const int DerivedEngineBehavioralVersion = 2;

   /// <summary>
   /// Static initializers in one file run in declaration order, so Specs must stay above the fields
   /// that read it; if it were moved below them, they would see null.
   /// </summary>
   private static readonly IReadOnlyList<FeatureSpec> Specs = BuildSpecs();
   private static readonly IReadOnlyDictionary<string, FeatureSpec> ByKey = BuildByKey(Specs);
   private static readonly IReadOnlyList<string> OrderedKeys = Array.AsReadOnly(Specs.Select(s => s.Key).ToArray());
   private static readonly IReadOnlyList<string> IdentifierKeyList = Array.AsReadOnly(
      Specs.Where(s => s.IsIdentifier).Select(s => s.Key).ToArray());
   private static readonly IReadOnlyList<string> HorseWeightKeyList = Array.AsReadOnly(
      Specs.Where(s => s.UsesHorseWeight).Select(s => s.Key).ToArray());

   /// <summary>重複キーを静かに上書きせず、最初に登録した定義を優先する。Validate() が全体監査を返す。</summary>
   private static IReadOnlyDictionary<string, FeatureSpec> BuildByKey(IReadOnlyList<FeatureSpec> specs)
   {
      var dict = new Dictionary<string, FeatureSpec>(StringComparer.Ordinal);
      foreach (var spec in specs)
      {
         // The first spec for a key wins; later duplicates are dropped here and are reported only
         // by Validate.
         if (!dict.ContainsKey(spec.Key))
            dict[spec.Key] = spec;
      }
      return new System.Collections.ObjectModel.ReadOnlyDictionary<string, FeatureSpec>(dict);
   }

   /// <summary>カタログ登録キー一覧 (登録順)。</summary>
   public static IReadOnlyList<string> AllKeys => OrderedKeys;

   /// <summary>キーから定義を引く読み取り専用辞書。</summary>
   public static IReadOnlyDictionary<string, FeatureSpec> Definitions => ByKey;

   /// <summary>IsIdentifier が立っているキーのみを返す。</summary>
   public static IReadOnlyList<string> IdentifierKeys => IdentifierKeyList;

   /// <summary>SE.BaTaijyu (WH フォールバックあり) を使う特徴量キー一覧。</summary>
   public static IReadOnlyList<string> HorseWeightKeys => HorseWeightKeyList;

   /// <summary>指定キーが HorseWeight 由来かどうかを返す。</summary>
   public static bool UsesHorseWeight(string key) => key != null
      && ByKey.TryGetValue(key, out var s) && s.UsesHorseWeight;

   /// <summary>キーから SPEC を取得する。未登録キーは KeyNotFoundException。</summary>
   public static FeatureSpec Get(string key)
   {
      // Unknown keys throw KeyNotFoundException with the key in the message, so ExtractTrain,
      // ExtractServe and IsMissing fail the same way.
      return ByKey.TryGetValue(key, out var spec)
         ? spec
         : throw new KeyNotFoundException("FeatureCatalog に未登録のキー: " + key);
   }

   /// <summary>学習時の値抽出。</summary>
   public static object? ExtractTrain(string key, in TrainFeatureContext context)
      => Get(key).ExtractTrain(context);

   /// <summary>推論時の値抽出。</summary>
   public static object? ExtractServe(string key, in ServeFeatureContext context)
      => Get(key).ExtractServe(context);

   /// <summary>値がキーの欠損規則に該当するかを判定する。</summary>
   public static bool IsMissing(string key, object? value)
      => Get(key).IsMissing(value);

   /// <summary>カタログ登録キーの整合性を検証し、問題をメッセージ一覧で返す (空なら正常)。</summary>
   public static IReadOnlyList<string> Validate()
   {
      var errors = new List<string>();
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach (var s in Specs)
      {
         // Each repeat of a key adds one error, so a key registered three times gives two
         // messages.
         if (!seen.Add(s.Key))
            errors.Add("重複キー: " + s.Key);
         if (s.ExtractTrain == null)
            errors.Add(s.Key + ": ExtractTrain が null");
         if (s.ExtractServe == null)
            errors.Add(s.Key + ": ExtractServe が null");
         if (s.IsMissing == null)
            errors.Add(s.Key + ": IsMissing が null");
         // Each key also needs an entry in ColumnKeys.ToDisplayName.
         if (!ColumnKeys.ToDisplayName.ContainsKey(s.Key))
            errors.Add(s.Key + ": 日本語表示名 (ColumnKeys.ToDisplayName) がない");
      }
      // An empty list means no problems were found.
      return errors;
   }

   /// <summary>
   /// カタログ (各 SPEC の決定論的合成 + 派生特徴量定義 + 取込特徴量定義) をハッシュ化して版文字列を返す。
   /// </summary>
   public static string ComputeCatalogVersion(
      FeatureSpecSet? derivedSpecs = null,
      ImportedFeatureSet? importedFeatures = null)
   {
      var sb = new StringBuilder();
      // Changing BehavioralVersion changes the hash even when no spec changed. Each spec then adds
      // Key|Scale|, where Scale is the enum name, followed by four 0/1 digits for IsIdentifier,
      // IsPostRace, UsesHorseWeight and IsOdds, so reordering specs also changes the result.
      sb.Append("bv=").Append(BehavioralVersion).Append(';');
      foreach (var s in Specs)
         sb.Append(s.Key).Append('|').Append(s.Scale).Append('|').Append(s.IsIdentifier ? '1' : '0')
            .Append(s.IsPostRace ? '1' : '0').Append(s.UsesHorseWeight ? '1' : '0')
            .Append(s.IsOdds ? '1' : '0').Append(';');

      // 派生特徴量: spec 定義が変化したら CatalogVersion が変わる。
      if (derivedSpecs is { Specs.Count: > 0 })
      {
         // A null or empty derived set adds nothing, so it gives the same version as passing no
         // derived set.
         sb.Append("derived-v1;");
         sb.Append("dbv=").Append(DerivedEngineBehavioralVersion).Append(';');
         sb.Append(DerivedFeatureSpecCanonicalizer.Canonicalize(derivedSpecs));
      }

      // 取込特徴量: 定義が変化したら CatalogVersion が変わる。
      if (importedFeatures is { Definitions.Count: > 0 })
      {
         // Imported definitions follow the same rule: only a non-empty set adds its canonical
         // text.
         sb.Append("imported-v1;");
         sb.Append(GalreMex.Services.DatasetGeneration.ImportedFeatures.ImportedFeatureCanonicalizer.Canonicalize(importedFeatures));
      }

      // SHA-256 gives 32 bytes, which render as 64 lowercase hex characters; the UTF-8 encoding
      // fixes the byte form of the text that is hashed.
      return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
   }
}
