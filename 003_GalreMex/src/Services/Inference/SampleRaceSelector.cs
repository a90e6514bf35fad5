/*
 * Chooses a race for sample inference from the latest date that has confirmed results. It asks the
 * dataset generation service for that date, loads that day's races, keeps those whose DataKubun is
 * "7" and returns the one with the most horses. Any step that fails or finds nothing returns null
 * instead of throwing.
 */
using System.Globalization;
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration;

namespace GalreMex.Services.Inference;

/// <summary>
/// サンプル推論に使うレースを、最新の確定済みレース日から自動で選ぶヘルパー。
/// </summary>
public class SampleRaceSelector : ISampleRaceSelector
{
    private readonly IRaceDataService _raceDataService;
    private readonly IDatasetGenerationService _datasetGenerationService;

    /// <summary>
    /// 依存関係を指定して <see cref="SampleRaceSelector"/> を初期化する。
    /// </summary>
    /// <param name="raceDataService">レースデータアクセスサービス</param>
    /// <param name="datasetGenerationService">学習データセット生成サービス（最新の確定済みレース日を取得する）</param>
    public SampleRaceSelector(IRaceDataService raceDataService, IDatasetGenerationService datasetGenerationService)
    {
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
        _datasetGenerationService = datasetGenerationService ?? throw new ArgumentNullException(nameof(datasetGenerationService));
    }

    /// <summary>
    /// レースが着順・払戻確定済み（<c>RA.DataKubun = 7</c>）かどうか。
    /// </summary>
    public static bool IsConfirmedResultRace(RA race) => race.DataKubun == "7";

    /// <summary>
    /// 最新の確定済みレース日・確定済み・出走馬ありのレースを自動選択する。
    /// <para>
    /// <see cref="IDatasetGenerationService.GetLatestConfirmedRaceDateAsync"/> で取得した日付を使う。
    /// 取得に失敗した場合や該当レースがない場合は <c>null</c> を返す。
    /// </para>
    /// </summary>
    public async Task<RA?> SelectAutoSampleRaceAsync(CancellationToken cancellationToken = default)
    {
        int? latestNumericDate;
        try
        {
            // 学習と同じ「データベース上の最新確定済みレース日」を使う。
            latestNumericDate = await _datasetGenerationService.GetLatestConfirmedRaceDateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, cancellation included, so a cancelled request also
            // ends in null.
            Serilog.Log.Warning(ex, "[SampleRaceSelector] 確定済み最新レース日の取得に失敗しました");
            latestNumericDate = null;
        }

        if (!latestNumericDate.HasValue)
            return null;

        // yyyyMMdd 形式の整数を年と月日に分解する。
        var year = (latestNumericDate.Value / 10000).ToString(CultureInfo.InvariantCulture);
        // For a value of Y*10000 + M*100 + D, the year is Y as a string and monthDay is M*100 + D,
        // so a one-digit month gives a three-digit monthDay.
        var monthDay = latestNumericDate.Value % 10000;

        var raceResult = _raceDataService.GetRacesByDate(year, monthDay);
        // A failed query, a null list and a day with no races all give null.
        if (!raceResult.IsSuccess || raceResult.Value is null || raceResult.Value.Count == 0)
            return null;

        // 着順・払戻確定済み（DataKubun=7）のレースだけを比較対象にする。
        var confirmedRaces = raceResult.Value.Where(IsConfirmedResultRace).ToList();
        if (confirmedRaces.Count == 0)
            return null;

        // 同日に複数の確定レースがあるため、出走馬が最も多いレースをサンプル用に選ぶ
        // （出走馬の取得失敗/空レースは候補にしない）。
        RA? best = null;
        // Starting at -1, together with the horseCount > 0 check, keeps races with no horses or a
        // failed horse query out. The strict comparison keeps the earlier race on a tie, so counts
        // of 16, 18 and 18 pick the second race.
        var bestHorseCount = -1;
        foreach (var race in confirmedRaces)
        {
            // One horse query is made for each confirmed race, in the order the date query
            // returned the races.
            var horseResult = _raceDataService.GetHorsesByRaceId(race.Id);
            var horseCount = horseResult.IsSuccess ? (horseResult.Value?.Count ?? 0) : 0;
            if (horseCount > 0 && horseCount > bestHorseCount)
            {
                bestHorseCount = horseCount;
                best = race;
            }
        }

        // A null result here means no confirmed race had any horses.
        return best;
    }
}
