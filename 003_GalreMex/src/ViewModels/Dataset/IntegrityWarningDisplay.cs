/*
 * Builds the excluded-race notice shown under the progress area as paragraphs separated by blank
 * lines. It returns an empty string when nothing was excluded, and a short notice asking for a
 * rebuild when no breakdown was saved. Otherwise it gives the per-reason counts, then a remedy
 * paragraph for each reason with a positive count, and a closing caveat.
 */
using System.Collections.Generic;

using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.ViewModels.Dataset;

/// <summary>進捗欄の下に置く、除外件数の常設行（文が長すぎる場合のみ改行が入る）。</summary>
public static class IntegrityWarningDisplay {
    public static string Details(int excludedRaceCount, IntegrityWarningSummary? summary) {
        // A zero or negative count yields an empty string, so the row shows nothing.
        if (excludedRaceCount <= 0) return string.Empty;

        // Example: 1234 excluded with summary counts 1200/40/0 gives the header "1,234"
        // (culture-dependent grouping), the breakdown without the unclassified line, the overlap
        // note, both remedy paragraphs and the caveat.
        var lines = new List<string> {
            $"学習対象から除外: {excludedRaceCount:N0}レース",
            "一部の馬の過去走データを確認できないため、レース全体を除外しました。" +
            "除外したレースは、このデータセットには含まれていません。"
        };
        if (summary is null) {
            lines.Add("内訳未記録: このデータセットには理由別の件数が保存されていません。内訳を確認するには、データセットを再作成してください。");
            return string.Join("\n\n", lines);
        }

        // Both counts are always shown, even when zero; a single newline keeps them in one
        // paragraph.
        lines.Add($"過去走データ不足: {summary.MissingPastRaceCount:N0}レース\n" +
                $"登録出走回数との不一致: {summary.CountMismatchRaceCount:N0}レース");
        if (summary.UnknownReasonRaceCount > 0)
            lines.Add($"理由未分類: {summary.UnknownReasonRaceCount:N0}レース");
        lines.Add("内訳は理由ごとのレース数です。同じレースに複数の理由がある場合は重複するため、内訳の合計が除外総数を上回ることがあります。");
        if (summary.MissingPastRaceCount > 0) {
            lines.Add(
                "過去走データ不足への対処\n" +
                "登録された出走回数に対して、学習に必要な過去走データが足りません。次のいずれかを行い、データセットを再作成してください。\n" +
                "・「セットアップ・メンテナンス」→「再セットアップ」で取得開始年を早め、より古いデータを追加する。\n" +
                "・学習データ設定の「カラム選択」で利用する過去走数を減らす。\n" +
                "・学習データ設定の「データ絞り込み」で対象期間の開始日を遅らせ、古い時期を対象から外す。\n" +
                "出走経験が少ないだけで、登録された過去走がすべて見つかる馬は、この警告の対象にはなりません。");
        }
        if (summary.CountMismatchRaceCount > 0) {
            lines.Add(
                "登録出走回数との不一致への対処\n" +
                "見つかった過去走データの数が登録出走回数を上回っています。" +
                "アプリを再起動してデータの自動整理後に再作成してください。続く場合はログを添えてお問い合わせください。");
        }
        if (summary.UnknownReasonRaceCount > 0) {
            lines.Add("理由未分類の除外が続く場合は、ログを添えてお問い合わせください。");
        }
        lines.Add("上記の操作で必ず解消するとは限りません。再セットアップは、取り込み済みのファイルを読み直す操作ではありません。");
        return string.Join("\n\n", lines);
    }
}
