/*
 * Wraps one date for a date picker list, computing the Japanese long form and a short month/day
 * form once at construction.
 */
using System;
using GalreMex.Infrastructure;

namespace GalreMex.ViewModels.Prediction.Components
{
    /// <summary>日付選択肢1行。</summary>
    public class DateItem
    {
        /// <summary>日付（比較はこの値で行う）。</summary>
        public DateTime Date { get; }

        /// <summary>日本語形式の表示文字列。</summary>
        public string DisplayText { get; }

        /// <summary>「M/d」形式の短い表示文字列。</summary>
        public string ShortText { get; }

        public DateItem(DateTime date)
        {
            Date = date;
            DisplayText = JapaneseDateFormatter.Format(date);
            // The / in the format becomes the current culture's date separator.
            ShortText = $"{date:M/d}";
        }

        public override string ToString() => DisplayText;
    }
}
