/*
 * Pairs a NagashiAxis value with a display label; both are set once in the constructor and stay
 * read-only.
 */
using GalreMex.Services.ExpectedValue.Models;

namespace GalreMex.ViewModels.Prediction;

public class NagashiAxisOption
{
    public NagashiAxis Value { get; }
    public string Label { get; }

    public NagashiAxisOption(NagashiAxis value, string label)
    {
        Value = value;
        Label = label;
    }
}
