/*
 * Finds the latest positive RaceDate among the given rows, using the integer date form whose
 * numeric order follows date order.
 */
using GalreMex.Services.DatasetGeneration.Models;

using System.Collections.Generic;

namespace GalreMex.Services.Training.DataPreparation;

/// <summary>
/// 学習データ行からその境界日（最新行の RaceDate）を算出する共用メソッド
/// </summary>
public static class TrainingDataBoundary
{
    /// <summary>
    /// 学習データ行から境界日（最新行の RaceDate）を算出する
    /// データ行が空ならnull、それ以外は全行の中のRaceDateの最大値を返却する
    /// </summary>
    public static int? ComputeEndDate(IReadOnlyList<DatasetRow> rows)
    {
        // 空リストならnull
        int? endDate = null;
        foreach (var row in rows)
        {
            // Non-positive dates are ignored. For example, 20240105, 0, 20231231 gives 20240105.
            if (row.RaceDate > 0 && (!endDate.HasValue || row.RaceDate > endDate.Value))
                endDate = row.RaceDate;
        }
        // Null when the list is empty or every RaceDate is ≤ 0.
        return endDate;
    }
}
