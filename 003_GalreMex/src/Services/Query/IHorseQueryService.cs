using JvLinkWrapper.Models;
using GalreMex.Infrastructure;

namespace GalreMex.Services.Query;

/// <summary>出走馬・馬体重・競走馬マスタ・過去走の照会。</summary>
public interface IHorseQueryService
{
    /// <summary>レースの出走馬（馬番のあるもの）。</summary>
    Result<IReadOnlyList<SE>> GetHorsesByRaceId(string raceId);

    /// <summary>レースの最新の馬体重発表（無ければ null 値）。</summary>
    Result<WH> GetHorseWeightsByRaceId(string raceId);

    /// <summary>血統登録番号の競走馬マスタ（無ければ null 値）。</summary>
    Result<UM> GetHorseByKettoNum(string kettoNum);

    /// <summary>血統登録番号の過去走（新しい順）。</summary>
    Result<IReadOnlyList<SE>> GetRaceResultsByKettoNum(string kettoNum);

    /// <summary>レースIDごとの RA（見つからない ID は含まない）。</summary>
    Result<IReadOnlyDictionary<string, RA>> GetRacesByIds(IEnumerable<string> raceIds);
}
