/*
 * Bundles a heatmap legend's heading with its four level labels as an immutable value, set once
 * through the constructor.
 */
namespace GalreMex.ViewModels.Prediction.Components
{
    /// <summary>ヒートマップ凡例の見出しと 4 段階のラベル。</summary>
    internal readonly struct HeatmapLegendText
    {
        public string Title { get; }
        public string Label0 { get; }
        public string Label1 { get; }
        public string Label2 { get; }
        public string Label3 { get; }

        public HeatmapLegendText(string title, string label0, string label1, string label2, string label3)
        {
            Title = title;
            Label0 = label0;
            Label1 = label1;
            Label2 = label2;
            Label3 = label3;
        }
    }
}
