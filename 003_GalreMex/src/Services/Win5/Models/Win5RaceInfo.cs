/*
 * Holds one WIN5 leg and derives its display text from Race, giving empty strings when Race is
 * null. RaceName prefers Hondai and falls back to Ryakusho6 when Hondai is blank, trimmed.
 * IsFinished turns true once any horse has a positive KakuteiJyuni. WinningHorses yields every
 * horse with KakuteiJyuni 1, so a dead heat gives several.
 */
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;

namespace GalreMex.Services.Win5.Models;

/// <summary>WIN5 対象レース 1 レース分の情報 (<see cref="Win5RaceInfoBuilder"/> が組み立てる)。</summary>
public class Win5RaceInfo
{
    /// <summary>WIN5 の何レース目か (1-5)。</summary>
    public int RaceIndex { get; set; }

    public string RaceId { get; set; } = string.Empty;

    /// <summary>レース詳細 (取得できなければ null)。</summary>
    public RA? Race { get; set; }

    /// <summary>出走馬。</summary>
    public IReadOnlyList<SE> Horses { get; set; } = Array.Empty<SE>();

    /// <summary>馬番ごとの単勝オッズ (未取得なら空)。</summary>
    public IReadOnlyDictionary<int, decimal> WinOdds { get; set; } = new Dictionary<int, decimal>();

    /// <summary>馬体重が発表済みか。</summary>
    public bool IsHorseWeightAnnounced { get; set; }

    /// <summary>競馬場名。</summary>
    public string JyoName => Race?.RaceCourse.GetName() ?? string.Empty;

    /// <summary>レース番号の表示 (例: 11R)。</summary>
    public string RaceNumber => Race != null ? $"{Race.RaceNum}R" : string.Empty;

    /// <summary>レース名。</summary>
    public string RaceName => (string.IsNullOrWhiteSpace(Race?.Hondai) ? Race?.Ryakusho6 : Race.Hondai)?.Trim() ?? string.Empty;

    /// <summary>着順が確定しているか。</summary>
    public bool IsFinished => Horses.Any(h => h.KakuteiJyuni > 0);

    /// <summary>1 着馬 (同着なら複数)。</summary>
    public IEnumerable<SE> WinningHorses => Horses.Where(h => h.KakuteiJyuni == 1);
}
