/*
 * Declares lookups by race ID, one for each record type O1 to O6 plus HR, each returning its
 * record inside a Result.
 */
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;

namespace GalreMex.Services.Query;

/// <summary>各券種の最新オッズと払戻の照会（レコードが無ければ null 値の成功）。</summary>
public interface IOddsQueryService
{
    Result<O1> GetLatestO1Odds(string raceId);
    Result<O2> GetLatestO2Odds(string raceId);
    Result<O3> GetLatestO3Odds(string raceId);
    Result<O4> GetLatestO4Odds(string raceId);
    Result<O5> GetLatestO5Odds(string raceId);
    Result<O6> GetLatestO6Odds(string raceId);
    Result<HR> GetPayoutByRaceId(string raceId);
}
