/*
 * Constants for the .oaidata binary layout: an 8-byte magic string, the format version, a fixed
 * 32-byte header size, the file extension and header flag bits.
 */
namespace GalreMex.Services.DatasetGeneration.OaiData;

/// <summary>
/// .oaidata バイナリフォーマットの定数定義。
/// </summary>
public static class OaiDataFormat
{
    /// <summary>マジックバイト列。</summary>
    public const string Magic = "OAIDATA\0"; // 8 bytes

    /// <summary>現在のフォーマットバージョン。</summary>
    public const ushort CurrentVersion = 1;

    /// <summary>ヘッダーの固定サイズ（バイト）。</summary>
    public const int HeaderSize = 32;

    /// <summary>ファイル拡張子。</summary>
    public const string FileExtension = ".oaidata";

    /// <summary>
    /// ヘッダーフラグのビットフラグ。
    /// </summary>
    [Flags]
    public enum Flags : ushort
    {
        /// <summary>
        /// Compressed sits at bit 1, value 2; because the enum is marked Flags, values combine with
        /// bitwise OR.
        /// </summary>
        None = 0,

        /// <summary>GZip圧縮。</summary>
        Compressed = 1 << 1,
    }

    /// <summary>マジックバイトサイズ。</summary>
    public const int MagicSize = 8;
}
