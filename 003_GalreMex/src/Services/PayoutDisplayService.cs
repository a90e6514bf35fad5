/*
 * Splits fixed-width payout text into display rows and appends them to the caller's collection.
 * Each method steps through the text in entrySize chunks and cuts each chunk into combination,
 * payout and popularity fields by the given widths. The methods differ only in how the combination
 * field is checked and relabelled. Rows whose combination is blank or zero, or whose payout is
 * zero or unparsable, are skipped, and popularity becomes null unless it parses as a positive
 * number.
 */
using System.Collections.ObjectModel;
using GalreMex.ViewModels;

namespace GalreMex.Services;

/// <summary>
/// HR払戻部分文字列のパース（Legacy LoadAndDisplayPayoutDataのloop処理を統合した重複ロジックの共通化）
/// </summary>
public class PayoutDisplayService : IPayoutDisplayService
{
    /// <summary>
    /// 単勝/複勝形式: [番号2桁][払戻金額9桁][人気2桁]の固定長エントリ
    /// </summary>
    public void ParsePayoutTanshoFukusho(string data, int entrySize, int kumibanSize, int haraimodoshiSize, int popularitySize, ObservableCollection<PayoutDisplayItem> list)
    {
        // Null or empty text adds nothing.
        if (string.IsNullOrEmpty(data)) return;

        // Only whole entries are read: with entrySize 13 and 40 characters, entries start at 0, 13
        // and 26 and the last character is ignored.
        for (int pos = 0; pos + entrySize <= data.Length; pos += entrySize)
        {
            // The three field widths must fit inside entrySize, or the field Substring calls
            // throw.
            string entry = data.Substring(pos, entrySize);
            string kumiban = entry.Substring(0, kumibanSize).Trim();
            string haraimodoshiStr = entry.Substring(kumibanSize, haraimodoshiSize).Trim();
            // Fields sit in a fixed order within each entry: combination, then payout, then
            // popularity.
            string popularityStr = entry.Substring(kumibanSize + haraimodoshiSize, popularitySize).Trim();

            // 空白またはゼロの組番はスキップ（成立なし/予備欄）
            if (string.IsNullOrEmpty(kumiban) || kumiban == "0" || kumiban == "00") continue;

            // 払戻金額
            if (!int.TryParse(haraimodoshiStr, out int haraimodoshi) || haraimodoshi == 0) continue;

            // 人気（空文字/0/不正値はnull許容として保持する）
            int? popularity = null;
            if (int.TryParse(popularityStr, out int popParsed) && popParsed > 0)
            {
                popularity = popParsed;
            }

            // The combination is kept as read, so "01" stays "01"; rows are only appended, and
            // nothing already in the collection is removed.
            list.Add(new PayoutDisplayItem
            {
                Kumiban = kumiban,
                Haraimodoshi = haraimodoshi,
                Popularity = popularity
            });
        }
    }

    /// <summary>
    /// 枠連形式: [組番1桁+1桁]の4桁を "x-y" 形式に変換
    /// </summary>
    public void ParsePayoutWakuren(string data, int entrySize, int kumibanSize, int haraimodoshiSize, int popularitySize, ObservableCollection<PayoutDisplayItem> list)
    {
        if (string.IsNullOrEmpty(data)) return;

        for (int pos = 0; pos + entrySize <= data.Length; pos += entrySize)
        {
            string entry = data.Substring(pos, entrySize);
            string kumiban = entry.Substring(0, kumibanSize).Trim();
            string haraimodoshiStr = entry.Substring(kumibanSize, haraimodoshiSize).Trim();
            string popularityStr = entry.Substring(kumibanSize + haraimodoshiSize, popularitySize).Trim();

            // Only the first two characters serve as the two frame numbers; a field shorter than
            // two after trimming is dropped.
            if (string.IsNullOrEmpty(kumiban) || kumiban.Length < 2) continue;
            if (!int.TryParse(haraimodoshiStr, out int haraimodoshi) || haraimodoshi == 0) continue;

            // Each frame is one digit, so "35" becomes "3-5".
            string waku1 = kumiban.Substring(0, 1);
            string waku2 = kumiban.Substring(1, 1);

            // 枠番0（"00"予備欄など）を弾く
            if (waku1 == "0" || waku2 == "0") continue;

            int? popularity = null;
            if (int.TryParse(popularityStr, out int popParsed) && popParsed > 0)
            {
                popularity = popParsed;
            }

            list.Add(new PayoutDisplayItem
            {
                Kumiban = waku1 + "-" + waku2,
                Haraimodoshi = haraimodoshi,
                Popularity = popularity
            });
        }
    }

    /// <summary>
    /// 馬連/馬単形式: [番号2桁][番号2桁]の4桁、先頭ゼロを除去して "x-y"（馬単は"x→y"）形式に変換
    /// </summary>
    public void ParsePayoutUmarenUmatan(string data, int entrySize, int kumibanSize, int haraimodoshiSize, int popularitySize, ObservableCollection<PayoutDisplayItem> list, string separator)
    {
        if (string.IsNullOrEmpty(data)) return;

        for (int pos = 0; pos + entrySize <= data.Length; pos += entrySize)
        {
            string entry = data.Substring(pos, entrySize);
            string kumiban = entry.Substring(0, kumibanSize).Trim();
            string haraimodoshiStr = entry.Substring(kumibanSize, haraimodoshiSize).Trim();
            string popularityStr = entry.Substring(kumibanSize + haraimodoshiSize, popularitySize).Trim();

            // The field needs at least four characters after trimming, read as two two-digit horse
            // numbers.
            if (string.IsNullOrEmpty(kumiban) || kumiban.Length < 4) continue;
            if (!int.TryParse(haraimodoshiStr, out int haraimodoshi) || haraimodoshi == 0) continue;

            // Leading zeros are dropped per number, so "0312" with separator "-" becomes "3-12",
            // while "10" stays "10".
            string num1 = kumiban.Substring(0, 2).TrimStart('0');
            string num2 = kumiban.Substring(2, 2).TrimStart('0');

            // 予備欄（"00"/"0000"）はTrimStart後に空になるため除外
            if (string.IsNullOrEmpty(num1) || string.IsNullOrEmpty(num2)) continue;

            int? popularity = null;
            if (int.TryParse(popularityStr, out int popParsed) && popParsed > 0)
            {
                popularity = popParsed;
            }

            // The caller's separator is inserted as given, which lets one method serve both
            // combination styles.
            list.Add(new PayoutDisplayItem
            {
                Kumiban = num1 + separator + num2,
                Haraimodoshi = haraimodoshi,
                Popularity = popularity
            });
        }
    }

    /// <summary>
    /// 3連複/3連単形式: [番号2桁][番号2桁][番号2桁]の6桁、先頭ゼロを除去して "x-y-z" 形式に変換
    /// </summary>
    public void ParsePayoutSanren(string data, int entrySize, int kumibanSize, int haraimodoshiSize, int popularitySize, ObservableCollection<PayoutDisplayItem> list, string separator)
    {
        if (string.IsNullOrEmpty(data)) return;

        for (int pos = 0; pos + entrySize <= data.Length; pos += entrySize)
        {
            string entry = data.Substring(pos, entrySize);
            string kumiban = entry.Substring(0, kumibanSize).Trim();
            string haraimodoshiStr = entry.Substring(kumibanSize, haraimodoshiSize).Trim();
            string popularityStr = entry.Substring(kumibanSize + haraimodoshiSize, popularitySize).Trim();

            // Six characters are required after trimming, read as three two-digit numbers.
            if (string.IsNullOrEmpty(kumiban) || kumiban.Length < 6) continue;
            if (!int.TryParse(haraimodoshiStr, out int haraimodoshi) || haraimodoshi == 0) continue;

            // With separator "-", "010305" becomes "1-3-5"; a "00" in any position empties that
            // number and drops the row.
            string num1 = kumiban.Substring(0, 2).TrimStart('0');
            string num2 = kumiban.Substring(2, 2).TrimStart('0');
            string num3 = kumiban.Substring(4, 2).TrimStart('0');

            // 予備欄（"00"/"000000"）はTrimStart後に空になるため除外
            if (string.IsNullOrEmpty(num1) || string.IsNullOrEmpty(num2) || string.IsNullOrEmpty(num3)) continue;

            int? popularity = null;
            if (int.TryParse(popularityStr, out int popParsed) && popParsed > 0)
            {
                popularity = popParsed;
            }

            // The separator is repeated between all three numbers.
            list.Add(new PayoutDisplayItem
            {
                Kumiban = num1 + separator + num2 + separator + num3,
                Haraimodoshi = haraimodoshi,
                Popularity = popularity
            });
        }
    }
}
