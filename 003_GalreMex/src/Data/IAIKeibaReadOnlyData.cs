/*
 * Exposes five JvLinkWrapper record sets as get-only IQueryable properties, so callers compose
 * their own queries and have no write members.
 */
using JvLinkWrapper.Models;
using System.Linq;

namespace GalreMex.Data;

/// <summary>
/// 機械学習への読込専用で公開するDB接続モデルのQueryable境界
/// </summary>
public interface IAIKeibaReadOnlyData
{
    IQueryable<RA> Races { get; }
    IQueryable<SE> RaceHorses { get; }
    IQueryable<CK> HorseAchievements { get; }
    IQueryable<KS> JockeyMasters { get; }
    IQueryable<O1> WinPlaceOdds { get; }
}
