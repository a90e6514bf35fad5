/*
 * Maps a settings-window close decision to a DialogResult: Close passes the caller's accepted flag
 * through, CloseAsAccepted forces true, and any other decision throws.
 */
using System;

namespace GalreMex.ViewModels;

public static class SettingsWindowCloseDecisionExtensions
{
    public static bool ToDialogResult(this SettingsWindowCloseDecision decision, bool accepted) =>
        decision switch
        {
            SettingsWindowCloseDecision.Close => accepted,
            SettingsWindowCloseDecision.CloseAsAccepted => true,
            _ => throw new ArgumentOutOfRangeException(
                nameof(decision),
                decision,
                "閉じない判断は DialogResult にできません")
        };
}
