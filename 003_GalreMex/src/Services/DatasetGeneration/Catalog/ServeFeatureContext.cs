using JvLinkWrapper.Models;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.DatasetGeneration.Catalog;

/// <summary>
/// 推論時 (ExtractServe) の特徴量抽出の入力。
/// 出走馬・レースに加え、当日の馬体重 (WH)・当日変更 (騎手・コース・天候・取消) ・推論対象の出走馬数を持つ。
/// </summary>
public readonly struct ServeFeatureContext
{
   public ServeFeatureContext(SE horse, RA race, WH? horseWeight, RaceChanges? changes, int? runnerCount)
   {
      Horse = horse;
      Race = race;
      HorseWeight = horseWeight;
      Changes = changes;
      RunnerCount = runnerCount;
   }

   /// <summary>出走馬（SE）</summary>
   public SE Horse { get; }

   /// <summary>レース（RA）</summary>
   public RA Race { get; }

   /// <summary>当日の馬体重（WH）。未発表なら null</summary>
   public WH? HorseWeight { get; }

   /// <summary>当日変更。なければ null</summary>
   public RaceChanges? Changes { get; }

   /// <summary>推論時の出走馬数。不明なら null</summary>
   public int? RunnerCount { get; }
}
