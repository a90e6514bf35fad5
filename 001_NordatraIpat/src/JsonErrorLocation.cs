using Newtonsoft.Json;

namespace Nordatra.Ipat;

/// <summary>
/// JSON 読み取り・逆シリアル化の例外から、失敗箇所の Path と行・位置を取り出す。
/// </summary>
internal static class JsonErrorLocation
{
    /// <summary>
    /// <paramref name="exception"/> の Path と発生位置を返す。位置情報を持たない例外では (null, 0, 0) を返す。
    /// </summary>
    public static (string? Path, int LineNumber, int LinePosition) Of(JsonException exception)
    {
        // Other JsonException types carry no location; 0 here marks an unknown line and position.
        return exception switch
        {
            JsonReaderException reader => (reader.Path, reader.LineNumber, reader.LinePosition),
            JsonSerializationException serialization => (serialization.Path, serialization.LineNumber, serialization.LinePosition),
            _ => (null, 0, 0)
        };
    }
}
