using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;

namespace GalreMex.Services.Win5;

/// <summary>
/// WIN5 の取消判定。
/// </summary>
public static class Win5ScratchRules
{
    /// <summary>
    /// 出走しなかった馬（取消・除外など）なら true。
    /// </summary>
    public static bool IsScratched(SE horse)
    {
        // Scratched covers every non-starter reported by Abnormal, including withdrawals and
        // exclusions, not only one cancel code.
        return horse.Abnormal.IsNonStarter();
    }
}
