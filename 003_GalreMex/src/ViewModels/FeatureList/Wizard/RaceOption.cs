/*
 * Wraps one race row as a combo box choice, building its label once in the constructor.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig;

namespace GalreMex.ViewModels.FeatureList.Wizard;

/// <summary>確認用レース選択コンボボックスの選択肢（実データ登録レースのDB行）。</summary>
public sealed class RaceOption {
    public RA Race { get; }
    public string Display { get; }

    public RaceOption(RA race) {
        Race = race;
        string jyo = RaceDataCodeConverter.GetJyoText(race.JyoCd);
        // Hondai takes precedence over DisplayName; when both are null or empty the label has no
        // name part, e.g. jyo text J, RaceNum 11, empty Hondai, DisplayName N gives "J11R N".
        string? coreName = !string.IsNullOrEmpty(race.Hondai) ? race.Hondai
            : !string.IsNullOrEmpty(race.DisplayName) ? race.DisplayName : null;
        Display = coreName != null ? $"{jyo}{race.RaceNum}R {coreName}" : $"{jyo}{race.RaceNum}R";
    }
}
