namespace GalreMex.Services.Voting;

/// <summary>モデル一覧を読み直したときの選択の結果。</summary>
public enum ModelSelectionRefreshOutcome
{
    /// <summary>選択は変わらない。</summary>
    Unchanged,

    /// <summary>選択していたモデル名を一覧から選び直した。</summary>
    Restored,

    /// <summary>同じ名前のモデルが作り直されていた。</summary>
    Replaced,

    /// <summary>選択していたモデルが消え、別のモデルを選んだ (または未選択から選んだ)。</summary>
    FallbackChanged,
}
