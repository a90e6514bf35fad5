// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Writes to the race DB: schema creation, record upserts, setup metadata, rebuild and cleanup.
using JvLinkWrapper.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace JvLinkWrapper.Core.Data;

internal sealed class RaceDbStore
{
    private readonly string _databaseFilePath;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private bool _schemaReady;

    public RaceDbStore(string databaseFilePath) => _databaseFilePath = databaseFilePath;

    public RaceDbContext CreateContext() => new(_databaseFilePath);

    /// <summary>
    /// 全テーブルを「無ければ作る」。既存の DB（GalreMex 側が先に作った場合を含む）には足りない表だけ加える。
    /// </summary>
    public void EnsureSchema()
    {
        if (_schemaReady) return;
        var dir = Path.GetDirectoryName(Path.GetFullPath(_databaseFilePath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var db = CreateContext();
        var script = db.Database.GenerateCreateScript();
        foreach (var raw in script.Split(";", StringSplitOptions.RemoveEmptyEntries))
        {
            var sql = raw.Trim();
            if (sql.Length == 0) continue;
            sql = sql.Replace("CREATE TABLE ", "CREATE TABLE IF NOT EXISTS ", StringComparison.Ordinal)
                     .Replace("CREATE INDEX ", "CREATE INDEX IF NOT EXISTS ", StringComparison.Ordinal)
                     .Replace("CREATE UNIQUE INDEX ", "CREATE UNIQUE INDEX IF NOT EXISTS ", StringComparison.Ordinal);
            db.Database.ExecuteSqlRaw(sql);
        }
        _schemaReady = true;
    }

    /// <summary>レコードを主キーで追加または置換する。件数を返す。</summary>
    public async Task<int> UpsertAsync(IEnumerable<JvRecordBase> records, CancellationToken ct)
    {
        EnsureSchema();
        var count = 0;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var group in records.GroupBy(r => r.GetType()))
            {
                foreach (var chunk in group.Chunk(500))
                {
                    ct.ThrowIfCancellationRequested();
                    await using var db = CreateContext();
                    var ids = chunk.Select(r => r.Id).ToList();
                    var existing = await db.SetFor(group.Key).Where(r => ids.Contains(r.Id))
                        .ToDictionaryAsync(r => r.Id, StringComparer.Ordinal, ct).ConfigureAwait(false);
                    foreach (var record in chunk.GroupBy(r => r.Id, StringComparer.Ordinal).Select(g => g.Last()))
                    {
                        if (existing.TryGetValue(record.Id, out var row)) db.Entry(row).CurrentValues.SetValues(record);
                        else db.Add(record);
                        count++;
                    }
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _writeLock.Release();
        }
        return count;
    }

    public async Task<DataSpecMetadataDto> GetOrCreateMetadataAsync(RaceDbContext db, string dataSpec, CancellationToken ct)
    {
        var meta = await db.DataSpecMetadata.FindAsync(new object[] { dataSpec }, ct).ConfigureAwait(false);
        if (meta == null)
        {
            meta = new DataSpecMetadataDto { DataSpec = dataSpec };
            db.DataSpecMetadata.Add(meta);
        }
        return meta;
    }

    /// <summary>メタデータを書き換える。</summary>
    public async Task UpdateMetadataAsync(IEnumerable<string> dataSpecs, Action<DataSpecMetadataDto> update, CancellationToken ct)
    {
        EnsureSchema();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var db = CreateContext();
            foreach (var spec in dataSpecs.Distinct(StringComparer.Ordinal))
            {
                update(await GetOrCreateMetadataAsync(db, spec, ct).ConfigureAwait(false));
            }
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>表の全行を消す（再構築用）。表名はモデルから取り、利用者の入力は使わない。</summary>
    public async Task ClearTablesAsync(IEnumerable<Type> recordTypes, CancellationToken ct)
    {
        EnsureSchema();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var db = CreateContext();
            foreach (var type in recordTypes.Distinct())
            {
                var table = db.Model.FindEntityType(type)?.GetTableName();
                if (table == null) continue;
#pragma warning disable EF1002 // table name comes from the EF model, not from input
                await db.Database.ExecuteSqlRawAsync($"DELETE FROM \"{table}\"", ct).ConfigureAwait(false);
#pragma warning restore EF1002
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// 一時レコード（速報で入り、確定データに置き換わらないまま開催日を過ぎたもの）を消す。
    /// 対象: 開催日が今日より前で、データ区分が速報段階 (1-6) のレース・出走馬・払戻、
    /// 中間・前日オッズ (1-2)、および開催日を過ぎた当日変更情報と馬体重。
    /// </summary>
    public async Task<int> CleanupTemporaryRecordsAsync(DateTime today, CancellationToken ct)
    {
        EnsureSchema();
        var todayInt = int.Parse(today.ToString("yyyyMMdd"));
        var provisional = new[] { "1", "2", "3", "4", "5", "6" };
        var interimOdds = new[] { "1", "2" };
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var db = CreateContext();
            var n = 0;
            n += await db.Races.Where(r => r.RaceDate < todayInt && provisional.Contains(r.DataKubun!)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.RaceHorses.Where(r => r.RaceDate < todayInt && provisional.Contains(r.DataKubun!)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.WinPlaceOdds.Where(r => r.RaceDate < todayInt && interimOdds.Contains(r.DataKubun!)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.QuinellaOdds.Where(r => r.RaceDate < todayInt && interimOdds.Contains(r.DataKubun!)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.WideOdds.Where(r => r.RaceDate < todayInt && interimOdds.Contains(r.DataKubun!)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.ExactaOdds.Where(r => r.RaceDate < todayInt && interimOdds.Contains(r.DataKubun!)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.TrioOdds.Where(r => r.RaceDate < todayInt && interimOdds.Contains(r.DataKubun!)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.TrifectaOdds.Where(r => r.RaceDate < todayInt && interimOdds.Contains(r.DataKubun!)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.JockeyChanges.Where(r => r.RaceDate < todayInt).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.CourseChanges.Where(r => r.RaceDate < todayInt).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.WeatherChanges.Where(r => r.RaceDate < todayInt).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            n += await db.StartTimeChanges.Where(r => r.RaceDate < todayInt).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            return n;
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
