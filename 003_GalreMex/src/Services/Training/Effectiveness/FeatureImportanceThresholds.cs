namespace GalreMex.Services.Training.Effectiveness;

public static class FeatureImportanceThresholds
{
    /// <summary>
    /// 有害フラグ: importance が「-(正値合計 × この割合)」未満
    /// </summary>
    public const float HarmfulFraction = 0.01f;

    /// <summary>
    /// importance が正値合計に対して有害と判定されるか。
    /// </summary>
    public static bool IsHarmful(float importance, float positiveSum)
    {
        // With a positive sum of 200, only importance below -2 is harmful; a zero sum flags any
        // negative value.
        return importance < -(positiveSum * HarmfulFraction);
    }
}
