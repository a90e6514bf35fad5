using GalreMex.Services.Pipeline.Models;

namespace GalreMex.Services.Pipeline;

/// <summary>
/// パイプライン設定（分割・ラベル・学習）の読み書きと検証を行うサービス
/// </summary>
public interface IPipelineConfigService
{
    /// <summary>
    /// 設定ファイル（JSON）を読み込む。ファイルがなければ FileNotFoundException、
    /// JSONが壊れていれば InvalidOperationException
    /// </summary>
    Task<PipelineConfig> LoadAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// 設定をJSONで保存する。CreatedAt は未設定なら現在時刻、UpdatedAt は常に現在時刻にした複製を保存する
    /// </summary>
    Task SaveAsync(PipelineConfig config, string filePath, CancellationToken cancellationToken = default);

    /// <summary>JSON文字列を設定に変換する。失敗したら InvalidOperationException</summary>
    PipelineConfig Parse(string json);

    /// <summary>設定をJSON文字列に変換する（プロパティ名は camelCase、列挙値は名前）</summary>
    string Serialize(PipelineConfig config, bool indented = true);

    /// <summary>設定を検証し、問題点の一覧を返す。空なら問題なし</summary>
    IReadOnlyList<string> Validate(PipelineConfig config);
}
