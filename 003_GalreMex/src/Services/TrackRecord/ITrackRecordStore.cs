namespace GalreMex.Services.TrackRecord;

/// <summary>
/// モデルごとのバックテスト実績（トラックレコード）の保存先。
/// </summary>
public interface ITrackRecordStore
{
    /// <summary>モデルの実績一覧（記録順）。</summary>
    IReadOnlyList<TrackRecordEntry> GetEntries(string modelName);

    /// <summary>実績を1件追記して保存する。</summary>
    void Add(TrackRecordEntry entry);
}
