/*
 * Turns lists of category strings for categorical columns into EmbeddingConfig entries that map
 * each value to an integer index, with 0 kept for missing or unseen values.
 * EmbeddingConfigBuilder.AddColumn numbers a column's values from 1 and picks its embedding size.
 * It also gives each column a feature position from a running counter that SetStartIndex can move.
 * Build hands back the collected configs, and GetIndex on each config later turns a raw value into
 * its index.
 */
namespace GalreMex.Services.Training.Trainers.TorchSharp.Training;

/// <summary>
/// Embedding層の設定
/// </summary>
public class EmbeddingConfig
{
    /// <summary>
    /// 特徴量名（カラム名）
    /// </summary>
    public string ColumnName { get; set; } = string.Empty;

    /// <summary>
    /// カテゴリ数（語彙サイズ）
    /// </summary>
    public int NumCategories { get; set; }

    /// <summary>
    /// Embedding次元数
    /// </summary>
    public int EmbeddingDim { get; set; }

    /// <summary>
    /// カテゴリ値からインデックスへのマッピング
    /// </summary>
    public Dictionary<string, int> CategoryToIndex { get; set; } = [];

    /// <summary>
    /// 特徴量配列内での開始インデックス
    /// </summary>
    public int FeatureIndex { get; set; }

    /// <summary>
    /// Embedding次元数を計算する（カテゴリ数から自動計算）
    /// </summary>
    /// <param name="numCategories">カテゴリ数</param>
    /// <returns>推奨Embedding次元数</returns>
    public static int CalculateEmbeddingDim(int numCategories)
    {
        // 経験則: min(50, (numCategories + 1) / 2)
        return Math.Min(50, (numCategories + 1) / 2);
    }

    /// <summary>
    /// カテゴリ値からインデックスを取得
    /// </summary>
    /// <param name="category">カテゴリ値</param>
    /// <returns>インデックス（未知カテゴリは0）</returns>
    public int GetIndex(string? category)
    {
        // Null and empty strings go to the reserved index 0. So do values missing from
        // CategoryToIndex, which are matched by the comparer the dictionary was built with.
        if (string.IsNullOrEmpty(category))
        {
            return 0;
        }

        // Unseen values share index 0 with missing ones, so they all get the same embedding row.
        return CategoryToIndex.TryGetValue(category, out var index) ? index : 0;
    }
}

/// <summary>
/// Embedding設定のビルダー
/// </summary>
public class EmbeddingConfigBuilder
{
    private readonly List<EmbeddingConfig> _configs = [];
    /// <summary>
    /// The feature position for the next added column. It starts at 0 and rises by one with each
    /// AddColumn.
    /// </summary>
    private int _currentFeatureIndex;

    /// <summary>
    /// Embedding設定を追加
    /// </summary>
    /// <param name="columnName">カラム名</param>
    /// <param name="categories">カテゴリ値のリスト</param>
    /// <param name="embeddingDim">Embedding次元数（省略時は自動計算）</param>
    /// <returns>ビルダー自身</returns>
    public EmbeddingConfigBuilder AddColumn(string columnName, IEnumerable<string> categories, int? embeddingDim = null)
    {
        var categoryList = new List<string>(categories);
        var numCategories = categoryList.Count;

        // Built with the default comparer, so lookups in GetIndex are case-sensitive and "A" and
        // "a" are different categories.
        var categoryToIndex = new Dictionary<string, int>();
        for (var i = 0; i < categoryList.Count; i++)
        {
            // Values get 1..n in list order, so indices run from 0 to n. A repeated value keeps
            // the index of its last occurrence, while numCategories still counts every entry.
            categoryToIndex[categoryList[i]] = i + 1; // 0は未知カテゴリ用に予約
        }

        // With no size given, CalculateEmbeddingDim returns min(50, (n+1)/2) using integer
        // division. For example, 10 values give 5, 1 gives 1, and 0 gives 0. 200 values would give
        // 100, but that is capped at 50.
        var config = new EmbeddingConfig
        {
            ColumnName = columnName,
            NumCategories = numCategories,
            EmbeddingDim = embeddingDim ?? EmbeddingConfig.CalculateEmbeddingDim(numCategories),
            CategoryToIndex = categoryToIndex,
            FeatureIndex = _currentFeatureIndex
        };

        _configs.Add(config);
        // Consecutive columns get consecutive positions. For example, after SetStartIndex(8), two
        // AddColumn calls get FeatureIndex 8 and 9.
        _currentFeatureIndex++;

        return this;
    }

    /// <summary>
    /// 特徴量開始インデックスを設定
    /// </summary>
    /// <param name="startIndex">開始インデックス</param>
    /// <returns>ビルダー自身</returns>
    public EmbeddingConfigBuilder SetStartIndex(int startIndex)
    {
        // Affects only columns added afterwards; configs already added keep their FeatureIndex.
        _currentFeatureIndex = startIndex;
        return this;
    }

    /// <summary>
    /// 設定を構築
    /// </summary>
    /// <returns>Embedding設定リスト</returns>
    public List<EmbeddingConfig> Build()
    {
        // Copies the list, so later AddColumn calls don't change a list already returned. The
        // config objects themselves are shared, not copied.
        return new List<EmbeddingConfig>(_configs);
    }

    /// <summary>
    /// 総Embedding次元数を取得
    /// </summary>
    /// <returns>総Embedding次元数</returns>
    public int GetTotalEmbeddingDim()
    {
        // Sums the per-column sizes; for example, dims 5 and 50 give 55, and an empty builder
        // gives 0.
        return _configs.Sum(c => c.EmbeddingDim);
    }
}
