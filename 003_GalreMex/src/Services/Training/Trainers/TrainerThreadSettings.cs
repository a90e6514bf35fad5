/*
 * Reads, validates and writes an optional CPU thread count stored under one shared key in a
 * trainer parameter dictionary. Reading and writing both run the same validation, so a zero or
 * negative count is rejected either way and null means the key is absent.
 */
namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// 学習アルゴリズムのCPUスレッド数パラメータを解釈する共通ユーティリティ
/// </summary>
public static class TrainerThreadSettings
{
    /// <summary>
    /// 各アルゴリズムが参照する共通パラメータ名
    /// </summary>
    public const string ParameterName = "TrainerThreadCount";

    /// <summary>
    /// スレッド数パラメータを検証する
    /// </summary>
    /// <param name="count">
    /// 指定スレッド数。null は未指定を表し、学習バックエンドの既定値を使用する
    /// </param>
    public static void Validate(int? count)
    {
        // Null passes as unspecified, while 0 or -3 throw.
        if (count.HasValue && count.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "学習器のCPUスレッド数は1以上で指定してください。");
        }
    }

    /// <summary>
    /// パラメータ辞書からスレッド数を取得する。未指定はnull
    /// </summary>
    public static int? GetThreadCount(Dictionary<string, object> parameters)
    {
        // A missing key or a null value means unspecified. Convert.ToInt32 accepts other numeric
        // types, rounding a double 2.5 to 2, and throws on text that is not numeric.
        int? count = parameters.TryGetValue(ParameterName, out var value) && value != null
            ? Convert.ToInt32(value)
            : null;
        Validate(count);
        return count;
    }

    /// <summary>
    /// スレッド数をパラメータ辞書へ反映する。nullはパラメータ削除
    /// </summary>
    public static void Apply(Dictionary<string, object> parameters, int? count)
    {
        // Validation runs before any change, so an invalid count leaves the dictionary untouched.
        Validate(count);
        if (count.HasValue)
        {
            parameters[ParameterName] = count.Value;
        }
        else
        {
            parameters.Remove(ParameterName);
        }
    }
}
