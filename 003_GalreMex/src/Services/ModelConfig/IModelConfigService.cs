using System.Collections.Generic;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.ModelConfig;

/// <summary>
/// モデル設定サービス（列定義カタログの参照など）。
/// </summary>
public interface IModelConfigService
{
    /// <summary>
    /// 指定したDataGranularityで利用可能な列定義の一覧を取得する。
    /// </summary>
    /// <param name="granularity">データ粒度</param>
    /// <returns>列定義の一覧</returns>
    IReadOnlyList<ColumnInfo> GetAvailableColumns(DataGranularity granularity);

    /// <summary>
    /// 5頭分の展開対象列定義の一覧を取得する。
    /// </summary>
    /// <returns>展開対象列定義の一覧</returns>
    IReadOnlyList<ExpandedHorseColumnDefinition> GetHorseColumnDefinitions();
}
