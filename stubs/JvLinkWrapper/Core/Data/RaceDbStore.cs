// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Writes to the race DB: schema creation, record upserts, setup metadata, rebuild and cleanup.
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;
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
    /// 確定済みレース（RA のデータ区分 7: 成績確定）の一時レコードを消す: 馬体重 (WH)・出走取消 (AV)・
    /// 騎手変更 (JC)・発走時刻変更 (TC)・コース変更 (CC) と、確定済みレースのある開催の天候馬場 (WE)。
    /// 削除後に VACUUM でファイルを縮小し、その成否を応答に付ける。
    /// </summary>
    public async Task<CleanupTemporaryRecordsResponse> CleanupTemporaryRecordsAsync(CancellationToken ct)
    {
        EnsureSchema();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            int wh, we, av, jc, tc, cc;
            await using (var db = CreateContext())
            {
                var confirmed = db.Races.Where(r => r.DataKubun == "7").Select(r => r.Id);
                wh = await db.HorseWeights.Where(x => confirmed.Contains(x.RaceId)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
                av = await db.Scratches.Where(x => confirmed.Contains(x.RaceId)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
                jc = await db.JockeyChanges.Where(x => confirmed.Contains(x.RaceId)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
                tc = await db.StartTimeChanges.Where(x => confirmed.Contains(x.RaceId)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
                cc = await db.CourseChanges.Where(x => confirmed.Contains(x.RaceId)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
                we = await db.WeatherChanges.Where(x => confirmed.Any(id => id.StartsWith(x.MeetingId))).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            }

            return new CleanupTemporaryRecordsResponse
            {
                Success = true,
                DeletedWhCount = wh, DeletedWeCount = we, DeletedAvCount = av,
                DeletedJcCount = jc, DeletedTcCount = tc, DeletedCcCount = cc,
                Compaction = await CompactAsync(ct).ConfigureAwait(false),
            };
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task<DatabaseCompactionResult> CompactAsync(CancellationToken ct)
    {
        var before = FileSize();
        try
        {
            await using var db = CreateContext();
            await db.Database.ExecuteSqlRawAsync("VACUUM", ct).ConfigureAwait(false);
            return new DatabaseCompactionResult { Success = true, SizeBeforeBytes = before, SizeAfterBytes = FileSize() };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new DatabaseCompactionResult { Success = false, SizeBeforeBytes = before, SizeAfterBytes = FileSize(), ErrorMessage = ex.Message };
        }
    }

    private long FileSize() => File.Exists(_databaseFilePath) ? new FileInfo(_databaseFilePath).Length : 0;
}
