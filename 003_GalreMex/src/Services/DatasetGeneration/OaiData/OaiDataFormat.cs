/*
 * Defines the binary header and the embedded metadata of an .oaidata file. OaiDataHeader writes an
 * 8-byte magic, a 2-byte version, 2-byte flags and a 4-byte metadata size into a HeaderSize buffer
 * with BitConverter, so byte order follows the machine, and FromBytes reads the same offsets back.
 * OaiDataMetadata records the configuration a dataset was generated from and converts to and from
 * ModelConfig. It stamps CatalogVersion at creation so a later compatibility check can detect
 * changed feature definitions.
 */
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalreMex.Services.DatasetGeneration.OaiData;

/// <summary>
/// .oaidata ファイルフォーマットのヘッダー定義
/// </summary>
public class OaiDataHeader
{
    /// <summary>
    /// This holds 8 characters including the trailing null; FromBytes trims trailing nulls, so a
    /// header read from bytes holds the shorter form.
    /// </summary>
    public string Magic { get; set; } = "OAIDATA\0";
    public ushort Version { get; set; } = OaiDataFormat.CurrentVersion;
    public OaiDataFormat.Flags Flags { get; set; }
    public uint MetadataSize { get; set; }

    public byte[] ToBytes()
    {
        var bytes = new byte[OaiDataFormat.HeaderSize];
        int offset = 0;

        // Magic (8 bytes)
        var magicBytes = System.Text.Encoding.ASCII.GetBytes(Magic);
        // At most MagicSize bytes are copied, so a longer Magic is truncated, and a shorter one
        // leaves the zeros the new array already holds.
        Array.Copy(magicBytes, 0, bytes, offset, Math.Min(magicBytes.Length, OaiDataFormat.MagicSize));
        offset += OaiDataFormat.MagicSize;

        // Version (2 bytes)
        BitConverter.GetBytes(Version).CopyTo(bytes, offset);
        offset += 2;

        // Flags (2 bytes)
        BitConverter.GetBytes((ushort)Flags).CopyTo(bytes, offset);
        offset += 2;

        // MetadataSize (4 bytes)
        BitConverter.GetBytes(MetadataSize).CopyTo(bytes, offset);

        // Only the first 16 bytes are written, and any remaining bytes up to HeaderSize stay zero.
        return bytes;
    }

    public static OaiDataHeader FromBytes(byte[] bytes)
    {
        // Bytes beyond HeaderSize are ignored; only the fixed offsets are read.
        if (bytes.Length < OaiDataFormat.HeaderSize)
            throw new ArgumentException($"Header must be at least {OaiDataFormat.HeaderSize} bytes", nameof(bytes));

        var header = new OaiDataHeader();
        int offset = 0;

        // Magic (8 bytes)
        header.Magic = System.Text.Encoding.ASCII.GetString(bytes, offset, OaiDataFormat.MagicSize).TrimEnd('\0');
        offset += OaiDataFormat.MagicSize;

        // Version (2 bytes)
        header.Version = BitConverter.ToUInt16(bytes, offset);
        offset += 2;

        // Flags (2 bytes)
        header.Flags = (OaiDataFormat.Flags)BitConverter.ToUInt16(bytes, offset);
        offset += 2;

        // MetadataSize (4 bytes)
        header.MetadataSize = BitConverter.ToUInt32(bytes, offset);

        return header;
    }

    /// <summary>
    /// Only the first seven characters are compared, so both the trimmed value from FromBytes and
    /// the default with its null pass.
    /// </summary>
    public bool IsValid() => Magic.StartsWith("OAIDATA", StringComparison.Ordinal);
}

/// <summary>
/// .oaidata ファイルに埋め込まれるメタデータ
/// </summary>
public class OaiDataMetadata
{
    /// <summary>
    /// 設定名
    /// </summary>
    public string ConfigName { get; set; } = string.Empty;

    /// <summary>
    /// バージョン
    /// </summary>
    public string Version { get; set; } = "2.0";

    /// <summary>
    /// 生成日時
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// レコード数
    /// </summary>
    public int RecordCount { get; set; }

    /// <summary>
    /// データ粒度
    /// </summary>
    public DataGranularity DataGranularity { get; set; }

    /// <summary>
    /// 列構成
    /// </summary>
    public ColumnConfig Columns { get; set; } = new();

    /// <summary>
    /// 変換設定
    /// </summary>
    public Dictionary<string, TransformationConfig> Transformations { get; set; } = [];

    /// <summary>
    /// フィルタ設定
    /// </summary>
    public FilterConfig Filter { get; set; } = new();

    /// <summary>
    /// 説明
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// カラム情報（データ解釈用）
    /// </summary>
    public List<OaiColumnInfo> ColumnInfos { get; set; } = [];

    /// <summary>
    /// 構造的異常件数
    /// </summary>
    public int IntegrityWarningCount { get; set; }

    /// <summary>
    /// 構造的異常の種別件数
    /// </summary>
    public IntegrityWarningSummary? IntegrityWarnings { get; set; }

    /// <summary>
    /// 過去走集約設定
    /// </summary>
    public PastRaceConfig? PastRace { get; set; }

    /// <summary>
    /// 派生特徴量の仕様
    /// </summary>
    public FeatureSpecSet? DerivedFeatures { get; set; }

    /// <summary>
    /// インポート済み特徴量の仕様
    /// </summary>
    public ImportedFeatureSet? ImportedFeatures { get; set; }

    /// <summary>
    /// 特徴量カタログのバージョン
    /// </summary>
    public string? CatalogVersion { get; set; }

    /// <summary>
    /// 対象データの raceDate 最大値（YYYYMMDD, 未来参照の検証用）
    /// </summary>
    public int? RaceDateMax { get; set; }

    /// <summary>
    /// 出力対象から除外したマスタ由来の全行NULL列（ユーザー設定の除外分は含まない）
    /// </summary>
    public List<string>? ExcludedAllNullColumns { get; set; }

    /// <summary>
    /// ModelConfig から OaiDataMetadata を作成
    /// </summary>
    public static OaiDataMetadata FromModelConfig(ModelConfig.Models.ModelConfig config)
    {
        // CatalogVersion is computed from the same DerivedFeatures and ImportedFeatures stored
        // beside it, which is exactly what the compatibility check recomputes and compares later.
        return new OaiDataMetadata
        {
            ConfigName = config.Name,
            Version = "2.0",
            CreatedAt = DateTime.Now,
            DataGranularity = config.DataGranularity,
            Columns = config.Columns,
            Transformations = config.Transformations,
            Filter = config.Filter,
            Description = config.Description,
            PastRace = config.PastRace,
            DerivedFeatures = config.DerivedFeatures,
            ImportedFeatures = config.ImportedFeatures,
            CatalogVersion = Catalog.FeatureCatalog.ComputeCatalogVersion(config.DerivedFeatures, config.ImportedFeatures)
        };
    }

    /// <summary>
    /// OaiDataMetadata から ModelConfig を作成（カラム設定等を引き継ぐ）
    /// </summary>
    public ModelConfig.Models.ModelConfig ToModelConfig()
    {
        // Transformations is copied into a new dictionary, so adding or removing entries in the
        // returned config leaves this metadata's dictionary unchanged; the other members are
        // assigned as they are.
        return new ModelConfig.Models.ModelConfig
        {
            Name = ConfigName,
            Version = "2.0",
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
            DataGranularity = DataGranularity,
            Columns = Columns,
            Transformations = new Dictionary<string, TransformationConfig>(Transformations),
            Filter = Filter,
            Description = Description,
            PastRace = PastRace,
            DerivedFeatures = DerivedFeatures,
            ImportedFeatures = ImportedFeatures
        };
    }
}

/// <summary>
/// カラム情報（データ解釈用）
/// </summary>
public class OaiColumnInfo
{
    public string Name { get; set; } = string.Empty;
    public string DataType { get; set; } = "string";
    public ColumnRole Role { get; set; } = ColumnRole.Feature;
    public ScaleType ScaleType { get; set; }
    public bool IsNullable { get; set; }
    public int? UniqueValueCount { get; set; }
    public int Index { get; set; }
}
