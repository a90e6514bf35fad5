/*
 * Holds a month and day packed as month times 100 plus day, and unpacks it into the display text
 * that ToString also returns.
 */
namespace GalreMex.ViewModels;

/// <summary>
/// 月日選択用アイテム。
/// </summary>
public class MonthDayItem
{
    /// <summary>内部値: MMdd 形式の月日（例: 804）</summary>
    public int MonthDay { get; }

    /// <summary>表示テキスト（例: "8月4日"）</summary>
    public string DisplayText
    {
        get
        {
            // Division and remainder by 100 unpack the value, so 1231 gives month 12 and day 31;
            // neither part is range-checked.
            int month = MonthDay / 100;
            int day = MonthDay % 100;
            return $"{month}月{day}日";
        }
    }

    public MonthDayItem(int monthDay)
    {
        MonthDay = monthDay;
    }

    public override string ToString() => DisplayText;
}
