namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 年・会場バーの会場の選択肢 1 件。
/// </summary>
/// <param name="Name">表示名</param>
/// <param name="JyoCd">競馬場コード（全会場は null）</param>
public sealed record VenueFilterOption(string Name, string? JyoCd)
{
    /// <summary>全会場。</summary>
    public static readonly VenueFilterOption All = new("全会場", null);
}
