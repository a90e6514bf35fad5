/*
 * Provides event handlers that restrict a TextBox to ASCII digits, for both typing and pasting.
 * Typed text that is not all ASCII digits is blocked, and when
 * IntegerInputConverter.TryNormalizeDigits yields digits, those digits are inserted manually
 * within MaxLength. Pasted text is read as Unicode or plain text and then either replaced by its
 * normalized digits or cancelled.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalreMex.Converters;

namespace GalreMex.Views.Shared
{
    internal static class DigitOnlyTextInput
    {
        public static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Pure ASCII digits pass through for the TextBox to insert itself; empty text falls
            // through and is blocked.
            if (e.Text.Length > 0 && e.Text.All(char.IsAsciiDigit))
            {
                return;
            }

            e.Handled = true;
            if (sender is TextBox textBox
                && IntegerInputConverter.TryNormalizeDigits(e.Text, out var digits))
            {
                Insert(textBox, digits);
            }
        }

        public static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            string? text;
            try
            {
                text = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
                    ? e.DataObject.GetData(DataFormats.UnicodeText) as string
                    : e.DataObject.GetData(DataFormats.Text) as string;
            }
            catch (ExternalException)
            {
                // A failure reading the pasted data cancels the paste instead of throwing.
                e.CancelCommand();
                return;
            }

            if (!IntegerInputConverter.TryNormalizeDigits(text, out var digits))
            {
                e.CancelCommand();
                return;
            }

            if (digits != text)
            {
                // Swapping the data object makes the paste insert only the normalized digits.
                e.DataObject = new DataObject(DataFormats.UnicodeText, digits);
            }
        }

        private static void Insert(TextBox textBox, string digits)
        {
            // A MaxLength of 0 means no limit, so no trimming is done.
            if (textBox.MaxLength > 0)
            {
                // Example: text length 5 with 2 characters selected and MaxLength 6 keeps 3
                // characters, leaving room for 3, so "1234" becomes "123".
                int retainedLength = textBox.Text.Length - textBox.SelectionLength;
                int available = textBox.MaxLength - retainedLength;
                if (available <= 0)
                {
                    return;
                }

                if (digits.Length > available)
                {
                    digits = digits[..available];
                }
            }

            int selectionStart = textBox.SelectionStart;
            textBox.SelectedText = digits;
            // Puts the caret just after the inserted digits with nothing selected.
            textBox.Select(selectionStart + digits.Length, 0);
        }
    }
}
