namespace GalreMex.Services.DatasetGeneration.ImportedFeatures
{
    /// <summary>
    /// ライブラリファイル中の1行（または読み込む単発ファイルの1行）に相当する生データとキー情報（ImportedFeatureKeyType参照）。
    /// 馬名・レース名などの参考情報は保持しない。表示に必要な場合は IImportedFeatureReferenceResolver でレース単位など部分的に解決する。
    /// </summary>
    public class ImportedFeatureRow
    {
        /// <summary>生データ（特徴量1件分）の原文</summary>
        public string RawValue { get; set; } = string.Empty;

        /// <summary>レースIDをキーとするデータの場合のみ値が入る。それ以外はnull。</summary>
        public string? RaceId { get; set; }

        /// <summary>血統登録番号をキーとするデータの場合のみ値が入る。それ以外はnull。</summary>
        public string? KettoNum { get; set; }
    }
}
