using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Nordatra.WpfFoundation.Configuration;

/// <summary>
/// 手で編集された設定ファイルを、列挙型の不正な値で失敗させずに設定クラスへバインドする。
/// </summary>
/// <remarks>
/// 通常のバインダーは列挙型に定義されていない値（綴り違い・範囲外の数値）があると例外を投げ、設定全体が読めなくなる。
/// ここではそうした値だけを取り除いて既定値に戻し、残りの設定はそのまま読む。
/// </remarks>
public static class ConfigurationEnumSanitizer
{
    /// <summary>
    /// 構成を組み立て、列挙型の不正な値を取り除いてから <typeparamref name="T"/> にバインドする。
    /// 値が何もなければ既定のインスタンスを返す。
    /// </summary>
    public static T Bind<T>(IConfigurationBuilder builder) where T : class, new()
    {
        ArgumentNullException.ThrowIfNull(builder);
        var configuration = builder.Build();
        var invalidKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in FindInvalidEnumKeys(typeof(T), configuration, prefix: null, new HashSet<Type>()))
        {
            Log.Warning("設定値 {Key}={Value} は選べる値ではないため、既定値を使います", key, configuration[key]);
            invalidKeys.Add(key);
        }

        if (invalidKeys.Count > 0)
        {
            // Rebuilt without the bad keys (rather than nulling them), so the property keeps its
            // initializer value exactly as if the key had never been written.
            configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(configuration.AsEnumerable()
                    .Where(pair => pair.Value is not null && !invalidKeys.Contains(pair.Key)))
                .Build();
        }

        return configuration.Get<T>() ?? new T();
    }

    private static IEnumerable<string> FindInvalidEnumKeys(
        Type type, IConfiguration section, string? prefix, HashSet<Type> visiting)
    {
        // A type already on the path is skipped, so self-referencing settings cannot recurse forever.
        if (!visiting.Add(type))
        {
            yield break;
        }

        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            var key = prefix is null ? property.Name : ConfigurationPath.Combine(prefix, property.Name);
            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

            if (propertyType.IsEnum)
            {
                var value = section[property.Name];
                if (value is not null && !IsDefinedEnumValue(propertyType, value))
                {
                    yield return key;
                }
            }
            else if (IsSettingsClass(propertyType))
            {
                foreach (var nested in FindInvalidEnumKeys(propertyType, section.GetSection(property.Name), key, visiting))
                {
                    yield return nested;
                }
            }
        }

        visiting.Remove(type);
    }

    private static bool IsDefinedEnumValue(Type enumType, string value)
    {
        // Empty text binds to the default like a missing key, so it is left alone.
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        return Enum.TryParse(enumType, value.Trim(), ignoreCase: true, out var parsed)
               && (Enum.IsDefined(enumType, parsed!) || enumType.IsDefined(typeof(FlagsAttribute), inherit: false));
    }

    private static bool IsSettingsClass(Type type)
        => type.IsClass
           && type != typeof(string)
           && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
}
