/*
 * Settings for an Arithmetic spec: two source columns combined by Operation, with the left column
 * as the first operand.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures
{
    public class ArithmeticBlockConfig
    {
        public string LeftColumnKey { get; set; } = string.Empty;
        public string RightColumnKey { get; set; } = string.Empty;
        public ArithmeticKind Operation { get; set; }
    }
}
