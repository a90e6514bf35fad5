/*
 * Settings for a Change spec that compares a current column with past-race values of PastBaseKey.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures
{
    public class ChangeBlockConfig
    {
        public string CurrentColumnKey { get; set; } = string.Empty;
        public string PastBaseKey { get; set; } = string.Empty;
        public ChangeComparisonKind Comparison { get; set; }
        public int WindowSize { get; set; } = 3;

        /// <summary>
        /// Only FirstValue looks back over WindowSize races; the other comparisons use past race 1
        /// alone, so they report 1.
        /// </summary>
        public int GetEffectiveWindowSize()
        {
            return Comparison == ChangeComparisonKind.FirstValue
                ? WindowSize
                : 1;
        }
    }
}
