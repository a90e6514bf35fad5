/*
 * Exposes five of the context's tables as IQueryable views, so callers compose LINQ queries that
 * the context translates and runs; no add or save members are offered.
 */
using JvLinkWrapper.Models;
using System.Linq;

namespace GalreMex.Data;

/// <summary>
/// AI競馬アプリケーション専用の読み取り専用データアクセスサービス実装
/// </summary>
/// <remarks>
/// このクラスは IAIKeibaReadOnlyData のデフォルト実装です。
/// AIKeibaDbContext をラップして、読み取り専用クエリのみ提供します。
/// </remarks>
public class AIKeibaReadOnlyData : IAIKeibaReadOnlyData
{
    private readonly AIKeibaDbContext _dbContext;

    public AIKeibaReadOnlyData(AIKeibaDbContext dbContext)
    {
        // A null context fails here at construction rather than at the first query.
        _dbContext = dbContext ?? throw new System.ArgumentNullException(nameof(dbContext));
    }

    public IQueryable<RA> Races => _dbContext.Races;

    public IQueryable<SE> RaceHorses => _dbContext.RaceHorses;

    public IQueryable<CK> HorseAchievements => _dbContext.HorseAchievements;

    public IQueryable<KS> JockeyMasters => _dbContext.JockeyMasters;

    public IQueryable<O1> WinPlaceOdds => _dbContext.WinPlaceOdds;
}
