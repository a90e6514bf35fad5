/*
 * Builds and rebuilds the row's horse and winner lists, either from WIN5 race info (the entry
 * list) or from a prediction laid over that entry list, and recomputes the selection summary each
 * time. The race info is stored in _sourceRaceInfo, so a later prediction or RestoreEntryList can
 * rebuild from it. Each horse row is subscribed to OnHorsePropertyChanged when it is added and
 * unsubscribed before the collection is cleared, so changes to selection, probability or odds keep
 * the summary current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JvLinkWrapper.Models;
using GalreMex.Services.Win5;
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5;

public partial class Win5RaceDisplayItem
{
    /// <summary>対象レース情報から表示行を作る。</summary>
    public static Win5RaceDisplayItem FromRaceInfo(Win5RaceInfo raceInfo)
    {
        // Identity fields are set before UpdateFromWin5Info because CreateEntryRow copies
        // RaceIndex into each horse row.
        var row = new Win5RaceDisplayItem
        {
            RaceIndex = raceInfo.RaceIndex,
            RaceId = raceInfo.RaceId,
            JyoName = raceInfo.JyoName,
            RaceNumber = raceInfo.RaceNumber,
            RaceName = raceInfo.RaceName,
        };

        row.UpdateFromWin5Info(raceInfo);
        return row;
    }

    /// <summary>出走表の情報で勝ち馬と出走馬の行を作り直す（予測モデル表示はクリアする）。</summary>
    public void UpdateFromWin5Info(Win5RaceInfo raceInfo)
    {
        _sourceRaceInfo = raceInfo;
        IsFinished = raceInfo.IsFinished;
        IsHorseWeightAnnounced = raceInfo.IsHorseWeightAnnounced;

        // 予測モデル表示だけが旧情報のまま残らないようリセットする
        ClearPredictionModel();

        Winners.Clear();
        foreach (SE winner in raceInfo.WinningHorses)
            Winners.Add(Win5WinnerDisplayItem.FromSe(winner));

        // 以前の行に掛けたイベントを外す
        foreach (Win5HorseDisplayItem existing in Horses)
            existing.PropertyChanged -= OnHorsePropertyChanged;

        Horses.Clear();
        // Entry rows always start in Umaban order, whatever order the source list uses.
        foreach (SE se in raceInfo.Horses.OrderBy(h => h.Umaban))
        {
            Win5HorseDisplayItem row = CreateEntryRow(raceInfo, se);
            row.PropertyChanged += OnHorsePropertyChanged;
            Horses.Add(row);
        }

        // Clear and Add raise no horse PropertyChanged, so the summary is recomputed explicitly
        // for the new rows.
        RecomputeSelectionSummary();
    }

    /// <summary>出走表から表示行を 1 行作る。</summary>
    private Win5HorseDisplayItem CreateEntryRow(Win5RaceInfo raceInfo, SE se)
    {
        // A scratched horse keeps its row but gets the 「(取消)」 suffix on its name.
        bool isScratched = Win5ScratchRules.IsScratched(se);
        decimal winOdds = ResolveWinOdds(raceInfo, se);

        return new Win5HorseDisplayItem
        {
            RaceIndex = RaceIndex,
            Umaban = se.Umaban,
            Bamei = isScratched ? se.Bamei + "(取消)" : se.Bamei,
            IsScratched = isScratched,
            WinOdds = winOdds,
            WinOddsDisplay = winOdds > 0 ? winOdds.ToString("F1") : "-",
            KakuteiJyuni = se.KakuteiJyuni,
            IsWinner = se.KakuteiJyuni == 1,
        };
    }

    /// <summary>予測済みの値を表示行へ重ねる。</summary>
    private static void OverlayPrediction(Win5HorseDisplayItem row, Win5HorsePrediction prediction)
    {
        row.WinProbability = prediction.WinProbability;
        row.WinProbabilityDisplay = prediction.WinProbabilityDisplay;
        row.WinOdds = prediction.WinOdds;
        row.WinOddsDisplay = prediction.WinOddsDisplay;
        row.ExpectedValueDisplay = prediction.ExpectedValueDisplay;
        // An expected value of 1.0 or more is flagged, e.g. 1.2 is high and 0.95 is not.
        row.IsExpectedValueHigh = prediction.ExpectedValue >= 1.0f;
        row.IsSelected = prediction.IsSelected;
    }

    /// <summary>
    /// レース全体の単勝オッズ Map（あれば最優先）から行の値を引き、なければ出走表のオッズ（÷10）。
    /// </summary>
    private static decimal ResolveWinOdds(Win5RaceInfo raceInfo, SE se)
    {
        // Once the race-wide odds map has any entries it is the only source, so a horse missing
        // from it, or at 0 or below, gets 0 even if its SE odds are set.
        if (raceInfo.WinOdds.Count > 0)
            return raceInfo.WinOdds.TryGetValue(se.Umaban, out decimal jgdOdds) && jgdOdds > 0
                ? jgdOdds
                : 0m;

        // SE odds are stored as ten times the value, e.g. 35 becomes 3.5.
        return se.Odds > 0 ? se.Odds / 10m : 0m;
    }

    public void UpdateFromPrediction(Win5RacePrediction prediction)
    {
        // Setting name and role first updates the model badge before the rows are rebuilt.
        PredictionModelName = prediction.ModelName;
        PredictionModelRole = prediction.ModelRole;

        // 以前の行に掛けたイベントを外す
        foreach (Win5HorseDisplayItem existing in Horses)
            existing.PropertyChanged -= OnHorsePropertyChanged;

        Horses.Clear();

        // 元の出走表が残っていればそれを土台に予測値を重ね、無ければ予測結果だけで行を作る
        Win5RaceInfo? entryList = SelectEntryList(prediction);
        // Entry-list rows keep scratch marks, finish positions and entry odds for horses that have
        // no prediction.
        List<Win5HorseDisplayItem> rows = entryList != null
            ? BuildRowsFromEntryList(entryList, prediction)
            : BuildRowsFromPredictionOnly(prediction);

        // 勝率高い順・馬番順で表示
        foreach (Win5HorseDisplayItem row in rows
            .OrderByDescending(r => r.WinProbability)
            .ThenBy(r => r.Umaban))
        {
            row.PropertyChanged += OnHorsePropertyChanged;
            Horses.Add(row);
        }

        RecomputeSelectionSummary();
    }

    /// <summary>予想行に使う元の出走表を決める（保持した情報を優先する）。</summary>
    private Win5RaceInfo? SelectEntryList(Win5RacePrediction prediction)
    {
        // The stored info wins only if it actually has horses; otherwise the prediction's own race
        // info is tried.
        if (_sourceRaceInfo != null && _sourceRaceInfo.Horses.Count > 0)
            return _sourceRaceInfo;

        if (prediction.RaceInfo != null && prediction.RaceInfo.Horses.Count > 0)
            return prediction.RaceInfo;

        return null;
    }

    /// <summary>元の出走表から行を作り、馬番が一致する予測値で上書きする。</summary>
    private List<Win5HorseDisplayItem> BuildRowsFromEntryList(Win5RaceInfo entryList, Win5RacePrediction prediction)
    {
        var rows = new List<Win5HorseDisplayItem>(entryList.Horses.Count);

        foreach (SE se in entryList.Horses)
        {
            Win5HorseDisplayItem row = CreateEntryRow(entryList, se);

            // 馬番で対応する予測値を重ねる
            Win5HorsePrediction? horsePrediction = prediction.HorsePredictions.FirstOrDefault(hp => hp.Umaban == se.Umaban);
            if (horsePrediction != null)
                OverlayPrediction(row, horsePrediction);

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// 元の出走表が無い場合の退避表示。予測結果から行を作り、確定済みなら勝ち馬に印を付ける。
    /// </summary>
    private List<Win5HorseDisplayItem> BuildRowsFromPredictionOnly(Win5RacePrediction prediction)
    {
        // Winners come from the current Winners collection, which only UpdateFromWin5Info fills.
        HashSet<int> winnerUmabans = Winners.Select(w => w.Umaban).ToHashSet();
        var rows = new List<Win5HorseDisplayItem>(prediction.HorsePredictions.Count);

        foreach (Win5HorsePrediction hp in prediction.HorsePredictions)
        {
            Win5HorseDisplayItem row = Win5HorseDisplayItem.FromHorsePrediction(hp);
            row.RaceIndex = RaceIndex;
            row.IsWinner = IsFinished && winnerUmabans.Contains(hp.Umaban);
            // A winner with no finish position is given 1, so the FinishOrder sort puts it first.
            if (row.IsWinner && row.KakuteiJyuni == 0)
                row.KakuteiJyuni = 1;
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// 予測表示を外して元の出走表の行表示へ戻す。
    /// 保持している Win5RaceInfo が無い場合は、現在の行から予測値だけを消す。
    /// </summary>
    public void RestoreEntryList()
    {
        // A full rebuild from the stored info also clears the model badge and restores the entry
        // odds and the Umaban order.
        if (_sourceRaceInfo != null)
        {
            UpdateFromWin5Info(_sourceRaceInfo);
            return;
        }

        ClearPredictionModel();
        foreach (Win5HorseDisplayItem row in Horses)
        {
            // In this path WinOdds, WinOddsDisplay and IsSelected are left as they are, so
            // predicted odds and selections stay on the rows.
            row.WinProbability = 0f;
            row.WinProbabilityDisplay = string.Empty;
            row.ExpectedValueDisplay = string.Empty;
            row.IsExpectedValueHigh = false;
        }

        RecomputeSelectionSummary();
    }

    private void OnHorsePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        string? propertyName = e.PropertyName;
        // Only these three properties feed RecomputeSelectionSummary; other row changes are
        // ignored.
        if (propertyName == nameof(Win5HorseDisplayItem.IsSelected)
            || propertyName == nameof(Win5HorseDisplayItem.WinProbability)
            || propertyName == nameof(Win5HorseDisplayItem.WinOdds))
        {
            RecomputeSelectionSummary();
        }
    }

    /// <summary>選択馬の件数・馬番・勝率合計・オッズ占有率を集計し直す。</summary>
    private void RecomputeSelectionSummary()
    {
        List<Win5HorseDisplayItem> selected = Horses.Where(h => h.IsSelected).ToList();
        SelectionCount = selected.Count;
        // Umbans are joined in numeric order, e.g. "3,7,12", whatever order the rows are shown in.
        SelectedUmabansDisplay = selected.Count > 0
            ? string.Join(",", selected.Select(h => h.Umaban).OrderBy(u => u))
            : "-";

        // For example, selected probabilities 0.30 and 0.15 show as "45.0%".
        float probabilitySum = selected.Sum(h => h.WinProbability);
        SelectionProbabilityDisplay = $"{probabilitySum * 100f:F1}%";

        // Odds share uses inverse odds: with odds 2.0, 4.0 and 4.0 and only the 2.0 horse
        // selected, 0.5 / (0.5 + 0.25 + 0.25) gives "50.0%"; horses with no odds count in neither
        // sum, and with none at all the share is 0.0%.
        decimal totalInverseOdds = Horses.Where(h => h.WinOdds > 0).Sum(h => 1m / h.WinOdds);
        decimal selectedInverseOdds = selected.Where(h => h.WinOdds > 0).Sum(h => 1m / h.WinOdds);
        decimal oddsShare = totalInverseOdds > 0 ? selectedInverseOdds / totalInverseOdds : 0m;
        OddsShareDisplay = $"{oddsShare * 100m:F1}%";
    }
}
