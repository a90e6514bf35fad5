/*
 * Splits a typed total into 100-yen amounts per row. Allocate parses and validates the text,
 * returning an Invalid allocation with a message for each rejected case. Otherwise it converts the
 * total into 100-yen units, lets Distribute decide the unit count of each row, and multiplies
 * those counts back into yen. ManualStakeAllocation is created only through its Valid and Invalid
 * factories and holds either the amounts and total or the error text.
 */
using System.Linq;

namespace GalreMex.Services.Staking;

/// <summary>
/// 手動投票登録の各行へ配分した金額。<see cref="IsValid"/> が false なら金額は無効。
/// </summary>
public sealed class ManualStakeAllocation
{
    /// <summary>配分が有効か。</summary>
    public bool IsValid { get; }

    /// <summary>各行の配分額（円、100円単位。無効時は空）。</summary>
    public System.Collections.Generic.IReadOnlyList<int> Amounts { get; }

    /// <summary>配分額の合計。</summary>
    public long Total { get; }

    /// <summary>無効の理由（表示不要なら null）。</summary>
    public string? ErrorText { get; }

    /// <summary>
    /// The constructor is private, so callers must use Valid or Invalid. Invalid always stores an
    /// empty amount list and a total of 0.
    /// </summary>
    private ManualStakeAllocation(
        bool isValid,
        System.Collections.Generic.IReadOnlyList<int> amounts,
        long total,
        string? errorText)
    {
        IsValid = isValid;
        Amounts = amounts;
        Total = total;
        ErrorText = errorText;
    }

    internal static ManualStakeAllocation Valid(System.Collections.Generic.IReadOnlyList<int> amounts, long total)
        => new(true, amounts, total, null);

    internal static ManualStakeAllocation Invalid(string? errorText)
        => new(false, System.Array.Empty<int>(), 0L, errorText);
}

/// <summary>
/// 手動投票登録行への合計額の配分計算。
///
/// 合計額を 100円単位で各行へ配分する。比重があれば比例配分、なければ均等配分。
/// 各行は最低1点（100円）を持ち、端数の余りは端数の大きい行（同率は前の行）から 1点ずつ配る。
/// </summary>
public static class ManualStakeAllocator
{
    /// <summary>投票の最小単位（円）。</summary>
    public const int Unit = 100;

    /// <summary>
    /// 合計額から各行の金額を配分する。合計額は必須で、100円単位の正の数で入力する。
    /// 行数（weights.Count）が 1 のときは合計額がそのまま行金額になる。
    /// </summary>
    /// <param name="totalText">合計額（円、100円単位）の入力テキスト。</param>
    /// <param name="weights">各行の比重（行数 = 配分先の行数）。null/0/負の行は最低1点とし、すべてが null/0/負なら均等に分ける。</param>
    public static ManualStakeAllocation Allocate(string totalText, IReadOnlyList<decimal?> weights)
    {
        if (weights is null)
        {
            throw new System.ArgumentNullException(nameof(weights));
        }

        var rows = weights.Count;
        if (rows == 0)
        {
            // Zero rows is rejected with a null error text, so there is no message to show.
            return ManualStakeAllocation.Invalid(null);
        }

        // 未入力は入力を促すメッセージを返す。
        if (string.IsNullOrWhiteSpace(totalText)) 
        {
            return ManualStakeAllocation.Invalid("合計金額を入力してください。");
        }

        // NumberStyles.None のため、符号・桁区切り・小数点を含む入力は弾かれる。
        if (!long.TryParse(
                totalText.Trim(),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var total))
        {
            // The parse also fails for digit strings beyond the long range, and those get this
            // same message.
            return ManualStakeAllocation.Invalid("合計金額は100円単位の数字で入力してください。");
        }

        // Example: 1250 is rejected here, while 1200 passes.
        if (total % Unit != 0)
        {
            return ManualStakeAllocation.Invalid($"合計金額は{Unit}円単位で入力してください。");
        }

        // 合計額の上限。
        const long MaxMultipleTotalYen = 1_000_000;
        // This cap also keeps total / Unit, at most 10000, well inside int range for the cast
        // passed to Distribute.
        if (total > MaxMultipleTotalYen)
        {
            return ManualStakeAllocation.Invalid(
                $"合計金額は{MaxMultipleTotalYen:N0}円以下にしてください。");
        }

        // 各行に最低1点（100円）を配るため、合計額の下限は 行数 × 100円。
        var minTotal = (long)rows * Unit;
        // Example: three rows need at least 300, so a total of 200 is rejected. Casting rows to
        // long before multiplying avoids int overflow.
        if (total < minTotal)
        {
            return ManualStakeAllocation.Invalid(
                $"合計金額は1点100円以上になるよう、{minTotal:N0}円以上にしてください ({rows:N0}点)。");
        }

        var units = Distribute((int)(total / Unit), weights);
        // Distribute works in whole units, and each unit count is scaled back to yen here. Total
        // is the validated input value.
        return ManualStakeAllocation.Valid(units.Select(u => u * Unit).ToArray(), total);
    }

    /// <summary>
    /// 各行に最低1点を保証した上で、比重に比例した点数（100円単位）配分を計算する。
    /// 比重どおりでは1点に満たない行（比重 null/0/負を含む）は1点に固定し、残りの点数を他の行へ比例配分する。
    /// 比例配分の端数の余りは端数の大きい順（同率は行の前から）に 1点ずつ加える。
    /// </summary>
    /// <param name="totalUnits">全行の合計点数。</param>
    private static int[] Distribute(int totalUnits, IReadOnlyList<decimal?> weights)
    {
        var rows = weights.Count;

        // Null, zero and negative weights all become 0, so such rows only receive the fixed
        // one-unit minimum. If every weight is 0, all of them are set to 1, which gives an even
        // split.
        var normalized = weights
            .Select(w => w is > 0m ? w.Value : 0m)
            .ToArray();
        if (normalized.All(w => w == 0m))
        {
            System.Array.Fill(normalized, 1m);
        }

        var isFixed = new bool[rows];

        // 比例配分で1点に満たない行を1点に固定し、残りの行で配分し直すことを、固定する行が無くなるまで繰り返す。
        while (true)
        {
            var freeIndexes = Enumerable.Range(0, rows).Where(i => !isFixed[i]).ToList();
            // The units left for free rows after each fixed row has taken its single unit.
            var remaining = totalUnits - (rows - freeIndexes.Count);
            var freeWeightSum = freeIndexes.Sum(i => normalized[i]);
            // Example: weights 10, 1, 1 with 5 units give shares of about 4.17, 0.42 and 0.42, so
            // rows 1 and 2 are fixed. On the next pass the remaining 3 units all go to row 0,
            // giving 3, 1, 1.
            var newlyFixed = freeIndexes
                .Where(i => normalized[i] == 0m || normalized[i] / freeWeightSum * remaining < 1m)
                .ToList();
            if (newlyFixed.Count == 0)
            {
                break;
            }

            foreach (var i in newlyFixed)
            {
                isFixed[i] = true;
            }
        }

        var units = new int[rows];
        var fractions = new decimal[rows];
        var freeRows = Enumerable.Range(0, rows).Where(i => !isFixed[i]).ToList();
        var freeUnits = totalUnits - (rows - freeRows.Count);
        var weightSum = freeRows.Sum(i => normalized[i]);
        var assigned = 0;
        // Each free row gets the floor of its exact share, and the dropped fraction is kept for
        // the remainder step. Example: weights 1, 1, 1 with 10 units give 3.33 each, so each row
        // gets 3 and 9 units are assigned.
        for (var i = 0; i < rows; i++)
        {
            if (isFixed[i])
            {
                units[i] = 1;
            }
            else
            {
                var share = normalized[i] / weightSum * freeUnits;
                var floor = (int)Math.Floor(share);
                units[i] = floor;
                fractions[i] = share - floor;
                assigned += floor;
            }
        }

        // Leftover units go first to the largest fractions, and ties go to the earlier row. In the
        // 1, 1, 1 example, row 0 receives the tenth unit, giving 4, 3, 3.
        var order = freeRows
            .OrderByDescending(i => fractions[i])
            .ThenBy(i => i)
            .ToArray();

        // The index wraps modulo the number of free rows, so this loop keeps adding units until
        // assigned reaches freeUnits.
        for (var k = 0; assigned < freeUnits; k++)
        {
            units[order[k % order.Length]]++;
            assigned++;
        }

        // If assigned ever exceeds freeUnits, units are taken back starting from the smallest
        // fraction and walking backwards with wrap-around. A row is never reduced below one unit.
        for (var k = order.Length - 1; assigned > freeUnits; k = (k + order.Length - 1) % order.Length)
        {
            if (units[order[k]] > 1)
            {
                units[order[k]]--;
                assigned--;
            }
        }

        return units;
    }
}
