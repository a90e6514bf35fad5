namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// 目的変数の種類
/// </summary>
/// <remarks>
/// 馬単位 (<see cref="DataGranularity.Horse"/>) では Ranking / Top3Binary / WinnerBinary / Time / RankingScore、
/// レース単位 (<see cref="DataGranularity.Race"/>) では WinningUmaban / UmabanWinProbability / FavoriteWin /
/// TopFavoriteFinish / HighDividend を使う。保存済みモデル・設定には名前で保存されるため、名前を変えないこと。
/// </remarks>
public enum TargetType
{
    /// <summary>確定着順（回帰）</summary>
    Ranking,

    /// <summary>3着以内なら1、それ以外は0（二値分類）</summary>
    Top3Binary,

    /// <summary>1着なら1、それ以外は0（二値分類）</summary>
    WinnerBinary,

    /// <summary>走破タイム（秒、回帰）</summary>
    Time,

    /// <summary>勝ち馬の馬番（多クラス分類、レース単位）</summary>
    WinningUmaban,

    /// <summary>馬番別勝率（レース単位）</summary>
    UmabanWinProbability,

    /// <summary>1番人気が勝てば1、それ以外は0（レース単位）</summary>
    FavoriteWin,

    /// <summary>1-3番人気で決着なら1（レース単位）</summary>
    TopFavoriteFinish,

    /// <summary>三連単10万円以上なら1（レース単位）</summary>
    HighDividend,

    /// <summary>カスタム列・式</summary>
    Custom,

    /// <summary>レース内相対順位スコア（ランキング学習）</summary>
    RankingScore,
}
