/*
 * Converts loosely typed cell values (boxed numbers or strings) into double, int or
 * time-in-seconds values. The double conversion is strict: null becomes 0.0, while an unparseable
 * string or an unsupported type throws InvalidDataException and stops processing. The int and time
 * conversions are lenient: unsupported input logs a warning through the shared helper and yields
 * null.
 */
using Serilog;

using System;
using System.IO;

namespace GalreMex.Services.Training.DataPreparation;

/// <summary>
/// データ型変換ロジック
/// oaiデータは全てunknown型にパースした後、learner-configの型に変換する必要がある
/// 変換失敗時は例外をスローして学習プロセスを中断する（静かにnullを返さない）
/// </summary>
internal static class DataTypeConverter
{
    /// <summary>
    /// 共通ロジック: データ型変換してdoubleにする（oaiはunknown）
    /// 変換できない型の場合は InvalidDataException をスローする
    /// </summary>
    public static double ConvertToDouble(object value)
    {
        // Null is not treated as an error here, so a missing value quietly becomes a zero.
        if (value == null)
        {
            return 0.0;
        }
        

        // 型に応じて変換
        if (value is double d) return d;
        if (value is float f) return f;
        if (value is int i) return i;
        if (value is long l) return l;
        if (value is decimal dec) return (double)dec;
        if (value is string str)
        {
            // This TryParse overload uses the current culture, so the decimal separator accepted
            // in strings depends on the machine's settings.
            if (double.TryParse(str, out var result))
                return result;
            // 文字列パースに失敗: 異常データとして処理を中断する
            throw new InvalidDataException("文字列をdoubleに変換できません: '" + str + "'");
        }

        // 変換できない型: 異常データとして処理を中断する
        throw new InvalidDataException($"予期しない型です: {value.GetType().Name}, 値: {value}");
    }

    /// <summary>
    /// 共通ロジック: データ型変換してintにする（空文字列はnull）
    /// 変換できない場合は警告ログを出して null を返す
    /// </summary>
    public static int? ConvertToInt(object value)
    {
        if (value == null)
        {
            return null;
        }
        

        // 型に応じて変換
        if (value is int i) return i;
        // Fractional inputs are truncated toward zero. For example, 3.9 becomes 3 and -2.7 becomes
        // -2.
        if (value is long l) return (int)l;
        if (value is float f) return (int)f;
        if (value is double d) return (int)d;
        if (value is decimal dec) return (int)dec;
        if (value is string str)
        {
            // int.TryParse rejects decimal text such as "3.0". That text then goes to the warning
            // path and yields null instead of 3.
            if (int.TryParse(str, out var result))
                return result;
            return LogUnexpectedTypeAndReturnNull<int>(str, "int変換（文字列パース失敗）");
        }
        
        return LogUnexpectedTypeAndReturnNull<int>(value, "int変換");
    }

    /// <summary>
    /// 共通ロジック: 走破タイムをdouble秒に変換する
    /// oaiデータの走破タイムはint: 568 = 56秒8(56.8)
    /// </summary>
    public static double? ConvertToTimeSeconds(object value)
    {
        if (value == null)
        {
            return null;
        }
        
        
        // 整数型は0.1秒単位なので10で割る
        if (value is int intValue) return intValue / 10.0;
        // Integer input counts tenths of a second, e.g. long 1234 becomes 123.4.
        if (value is long longValue) return longValue / 10.0;
        // Floating and decimal inputs are taken as seconds already and are not scaled.
        if (value is float floatValue) return floatValue;
        if (value is double doubleValue) return doubleValue;
        if (value is decimal decimalValue) return (double)decimalValue;
        // Strings, even numeric ones, are not parsed here and always end up as null with a
        // warning.
        return LogUnexpectedTypeAndReturnNull<double>(value, "走破タイム");
    }

    /// <summary>
    /// 変換失敗時の共通処理: ログ出力をして null を返す
    /// </summary>
    public static T? LogUnexpectedTypeAndReturnNull<T>(object value, string context) where T : struct
    {
        // value.GetType() needs a non-null value. Both callers in this class reach this line only
        // after their own null check.
        Serilog.Log.Warning("[DataTypeConverter] 予期しない型を検出 - Context: {Context}, Type: {Type}, Value: {Value}", context, value.GetType().Name, value);
        return null;
    }
}
