/*
 * Carries the wizard outcome; DialogCoordinator returns null instead when the wizard was not
 * completed.
 */
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services;

/// <summary>
/// ウィザードダイアログの完了結果。
/// </summary>
public class WizardResult
{
    public bool Completed { get; set; }

    public ModelConfig.Models.ModelConfig? Config { get; set; }
}
