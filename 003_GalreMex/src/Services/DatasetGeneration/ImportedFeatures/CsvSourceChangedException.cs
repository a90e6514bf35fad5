/*
 * Signals that a CSV file changed while it was being read; the parameterless form carries a
 * ready-made message for the user.
 */
namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// CSVの読込中にファイルが書き換えられたことを表す。メッセージはそのまま利用者に表示する。
/// </summary>
public class CsvSourceChangedException : IOException
{
    public CsvSourceChangedException()
        : base("読み込み中にファイルが変更されました。ファイルを保存して閉じてから、再度読み込んでください。")
    {
    }

    public CsvSourceChangedException(string message) : base(message)
    {
    }
}
