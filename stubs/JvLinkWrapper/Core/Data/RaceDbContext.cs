// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// The race DB as the wrapper sees it. Table names are those of GalreMex's AIKeibaDbContext (same EF
// conventions, so both contexts read and write the same SQLite file), plus the wrapper's own tables
// for change notices, WIN5 and the setup metadata.
using JvLinkWrapper.Models;
using Microsoft.EntityFrameworkCore;

namespace JvLinkWrapper.Core.Data;

internal sealed class RaceDbContext : DbContext
{
    private readonly string _databaseFilePath;

    public RaceDbContext(string databaseFilePath) => _databaseFilePath = databaseFilePath;

    // Same names as AIKeibaDbContext.
    public DbSet<RA> Races { get; set; } = null!;
    public DbSet<SE> RaceHorses { get; set; } = null!;
    public DbSet<WH> HorseWeights { get; set; } = null!;
    public DbSet<O1> WinPlaceOdds { get; set; } = null!;
    public DbSet<O2> QuinellaOdds { get; set; } = null!;
    public DbSet<O3> WideOdds { get; set; } = null!;
    public DbSet<O4> ExactaOdds { get; set; } = null!;
    public DbSet<O5> TrioOdds { get; set; } = null!;
    public DbSet<O6> TrifectaOdds { get; set; } = null!;
    public DbSet<UM> HorseMasters { get; set; } = null!;
    public DbSet<KS> JockeyMasters { get; set; } = null!;
    public DbSet<CH> TrainerMasters { get; set; } = null!;
    public DbSet<HN> BreederMasters { get; set; } = null!;
    public DbSet<BT> BloodTypes { get; set; } = null!;
    public DbSet<CK> HorseAchievements { get; set; } = null!;

    // The wrapper's own tables.
    public DbSet<HR> Payouts { get; set; } = null!;
    public DbSet<AV> Scratches { get; set; } = null!;
    public DbSet<JC> JockeyChanges { get; set; } = null!;
    public DbSet<CC> CourseChanges { get; set; } = null!;
    public DbSet<WE> WeatherChanges { get; set; } = null!;
    public DbSet<TC> StartTimeChanges { get; set; } = null!;
    public DbSet<WF> Win5 { get; set; } = null!;
    public DbSet<DataSpecMetadataDto> DataSpecMetadata { get; set; } = null!;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite("Data Source=" + _databaseFilePath);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DataSpecMetadataDto>().HasKey(m => m.DataSpec);
    }

    /// <summary>レコード種別ごとの DbSet を返す。</summary>
    public IQueryable<JvRecordBase> SetFor(Type type) => type.Name switch
    {
        nameof(RA) => Races, nameof(SE) => RaceHorses, nameof(HR) => Payouts, nameof(WH) => HorseWeights,
        nameof(O1) => WinPlaceOdds, nameof(O2) => QuinellaOdds, nameof(O3) => WideOdds,
        nameof(O4) => ExactaOdds, nameof(O5) => TrioOdds, nameof(O6) => TrifectaOdds,
        nameof(UM) => HorseMasters, nameof(KS) => JockeyMasters, nameof(CH) => TrainerMasters,
        nameof(HN) => BreederMasters, nameof(BT) => BloodTypes, nameof(CK) => HorseAchievements,
        nameof(AV) => Scratches, nameof(JC) => JockeyChanges, nameof(CC) => CourseChanges,
        nameof(WE) => WeatherChanges, nameof(TC) => StartTimeChanges, nameof(WF) => Win5,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type.Name, "未対応のレコード種別"),
    };
}
