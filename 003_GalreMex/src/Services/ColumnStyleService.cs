/*
 * Maps a column role string to fixed header and cell background colours held in static style
 * instances. Matching is exact and case-sensitive. Any other role, including null, falls back to
 * the excluded style, so callers always get a non-null style.
 */
namespace GalreMex.Services
{
    /// <summary>
    /// 列の背景色スタイル情報を保持するデータクラス
    /// </summary>
    public class ColumnStyleInfo
    {
        /// <summary>
        /// Colour string for the column header, kept exactly as given.
        /// </summary>
        public string HeaderBackground { get; }
        /// <summary>
        /// Colour string for the data cells of that column.
        /// </summary>
        public string CellBackground { get; }

        /// <summary>
        /// Both colours are required, and a null argument throws ArgumentNullException, so
        /// instances never carry null colours.
        /// </summary>
        public ColumnStyleInfo(string headerBackground, string cellBackground)
        {
            HeaderBackground = headerBackground ?? throw new ArgumentNullException(nameof(headerBackground));
            CellBackground = cellBackground ?? throw new ArgumentNullException(nameof(cellBackground));
        }
    }

    /// <summary>
    /// 列スタイルサービスの実装クラス
    /// </summary>
    public class ColumnStyleService : IColumnStyleService
    {
        /// <summary>
        /// 識別列のスタイル情報（青系）
        /// </summary>
        private static readonly ColumnStyleInfo IdentifierStyle =
            new("#BBDEFB", "#E3F2FD");

        /// <summary>
        /// 目的変数列のスタイル情報（オレンジ系）
        /// </summary>
        private static readonly ColumnStyleInfo TargetStyle =
            new("#FFE0B2", "#FFF3E0");

        /// <summary>
        /// 特徴量列のスタイル情報（緑系）
        /// </summary>
        private static readonly ColumnStyleInfo FeatureStyle =
            new("#C8E6C9", "#E8F5E9");

        /// <summary>
        /// 展開特徴量列のスタイル情報（薄緑系）
        /// </summary>
        private static readonly ColumnStyleInfo ExpandedFeatureStyle =
            new("#DCEDC8", "#F1F8E9");

        /// <summary>
        /// 非特徴量列のスタイル情報（グレー系）
        /// </summary>
        private static readonly ColumnStyleInfo ExcludedStyle =
            new("#E0E0E0", "#F5F5F5");

        /// <summary>
        /// 列の役割に応じたスタイル情報を取得します
        /// </summary>
        /// <param name="role">列の役割</param>
        /// <returns>スタイル情報</returns>
        public ColumnStyleInfo GetStyleInfo(string role) => role switch
        {
            "identifier" => IdentifierStyle,
            "target" => TargetStyle,
            "feature" => FeatureStyle,
            "expanded_feature" => ExpandedFeatureStyle,
            "excluded" => ExcludedStyle,
            _ => ExcludedStyle
        };
    }
}
