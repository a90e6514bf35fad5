/*
 * Immutable input for training-time feature extraction: the constructor stores the runner, the
 * race and the optional odds, which stay null when unavailable.
 */
using JvLinkWrapper.Models;

namespace GalreMex.Services.DatasetGeneration.Catalog;

/// <summary>
/// 学習時 (ExtractTrain) の特徴量抽出の入力。確定済みの出走馬・レース・確定オッズを持つ。
/// </summary>
public readonly struct TrainFeatureContext
{
   public TrainFeatureContext(SE horse, RA race, O1? odds)
   {
      Horse = horse;
      Race = race;
      Odds = odds;
   }

   /// <summary>出走馬（SE）</summary>
   public SE Horse { get; }

   /// <summary>レース（RA）</summary>
   public RA Race { get; }

   /// <summary>単複オッズ（O1）。取得できなければ null</summary>
   public O1? Odds { get; }
}
