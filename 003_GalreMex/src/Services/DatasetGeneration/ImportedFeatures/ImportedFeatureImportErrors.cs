/*
 * Creates InvalidOperationExceptions whose messages can be shown to users unchanged, and marks
 * each one with a private object key in Exception.Data. GetUserMessage returns the message only
 * when that key is present. Outside code has no reference to the key, so Create is the only place
 * that sets it.
 */
namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 持込特徴量の取込で、利用者にそのまま見せてよいエラーを作る・見分ける。
/// </summary>
public static class ImportedFeatureImportErrors
{
    /// <summary>
    /// Exception.Data に置く目印。このクラスが作った例外だけがこのキーを持つ。
    /// </summary>
    private static readonly object UserMessageKey = new();

    /// <summary>追記先の保存済み定義と尺度が食い違う</summary>
    public static InvalidOperationException ScaleMismatch()
        => Create("保存済みの定義と尺度が異なるため追記できません。置換で取り込むか、定義を確認してください。");

    /// <summary>追記先の保存済み定義と結合キーの種類が食い違う</summary>
    public static InvalidOperationException JoinKindMismatch()
        => Create("保存済みの定義と結合キーの種類が異なるため追記できません。置換で取り込むか、定義を確認してください。");

    /// <summary>
    /// このクラスが作った例外ならそのメッセージを、それ以外は null を返す。
    /// </summary>
    public static string? GetUserMessage(Exception? exception)
        => exception is not null && exception.Data.Contains(UserMessageKey) ? exception.Message : null;

    private static InvalidOperationException Create(string message)
    {
        var exception = new InvalidOperationException(message);
        // Only the presence of the key matters, because GetUserMessage checks Contains; the stored
        // value is never read.
        exception.Data[UserMessageKey] = true;
        return exception;
    }
}
