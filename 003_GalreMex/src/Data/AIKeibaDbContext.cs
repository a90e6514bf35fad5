using JvLinkWrapper.Models;
using Microsoft.EntityFrameworkCore;

namespace GalreMex.Data;

/// <summary>
/// アプリケーション用データベースコンテキスト
/// </summary>
public class AIKeibaDbContext : DbContext
{
    /// <summary>
    /// Options, including the provider and connection, come from the caller's registration.
    /// </summary>
    public AIKeibaDbContext(DbContextOptions<AIKeibaDbContext> options)
        : base(options)
    {
    }

    /// <summary>レース基本情報 (RA)</summary>
    public DbSet<RA> Races { get; set; } = null!;

    /// <summary>レース馬情報 (SE) 競走馬毎の詳細レース情報を格納</summary>
    public DbSet<SE> RaceHorses { get; set; } = null!;

    /// <summary>馬体重情報 (WH) 出走馬の馬体重情報を格納</summary>
    public DbSet<WH> HorseWeights { get; set; } = null!;

    /// <summary>単勝・複勝オッズ (O1) 各馬の単勝オッズ、複勝オッズを格納</summary>
    public DbSet<O1> WinPlaceOdds { get; set; } = null!;

    /// <summary>馬連オッズ (O2) 全通り（馬番の組合せ）の馬連オッズ</summary>
    public DbSet<O2> QuinellaOdds { get; set; } = null!;

    /// <summary>ワイドオッズ (O3) 全通り（馬番の組合せ）のワイドオッズ</summary>
    public DbSet<O3> WideOdds { get; set; } = null!;

    /// <summary>馬単オッズ (O4) 全通り（馬番の組合せ）馬単オッズ</summary>
    public DbSet<O4> ExactaOdds { get; set; } = null!;

    /// <summary>3連複オッズ (O5) 全通り（馬番の組合せ）3連複オッズ</summary>
    public DbSet<O5> TrioOdds { get; set; } = null!;

    /// <summary>3連単オッズ (O6) 全通り（馬番の組合せ）3連単オッズ</summary>
    public DbSet<O6> TrifectaOdds { get; set; } = null!;

    /// <summary>競走馬マスター (UM)</summary>
    public DbSet<UM> HorseMasters { get; set; } = null!;

    /// <summary>騎手マスター (KS)</summary>
    public DbSet<KS> JockeyMasters { get; set; } = null!;

    /// <summary>調教師マスター (CH)</summary>
    public DbSet<CH> TrainerMasters { get; set; } = null!;

    /// <summary>生産者マスター (HN)</summary>
    public DbSet<HN> BreederMasters { get; set; } = null!;

    /// <summary>繁殖馬マスター (BT)</summary>
    public DbSet<BT> BloodTypes { get; set; } = null!;

    /// <summary>競走馬実績マスター (CK)</summary>
    public DbSet<CK> HorseAchievements { get; set; } = null!;

    /// <summary>
    /// No extra mapping is configured here; entity shapes come from the model types and EF
    /// conventions.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
    }
}
