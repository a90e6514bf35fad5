/*
 * Holds fixed training values: a slot count of 18, and the start and width of each progress phase
 * on a 0 to 1 overall scale.
 */
namespace GalreMex;

public static class TrainingConstants
{
    public const int MaxHorseSlots = 18;

    /// <summary>
    /// 学習・評価が報告する全体進行率の各フェーズの開始値。
    /// </summary>
    public static class ProgressPhases
    {
        /// <summary>
        /// Each start plus its weight equals the next start: 0.0+0.10, 0.10+0.10, 0.20+0.45,
        /// 0.65+0.15 and 0.80+0.20 give 0.10, 0.20, 0.65, 0.80 and 1.0.
        /// </summary>
        public const double LoadingDataStart = 0.0;
        public const double PreprocessingStart = 0.10;
        public const double TuningStart = 0.20;
        public const double TrainingFinalModelStart = 0.65;
        public const double EvaluatingStart = 0.80;
        public const double Completed = 1.0;

        // 各フェーズの占有幅。
        public const double LoadingDataWeight = 0.10;
        public const double PreprocessingWeight = 0.10;
        public const double TuningWeight = 0.45;
        public const double TrainingFinalModelWeight = 0.15;
        public const double EvaluatingWeight = 0.20;
    }
}
