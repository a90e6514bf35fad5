/*
 * Holds optional caps per ticket, per race and per day. Validate checks them in that order and
 * throws on the first set value that is not a positive multiple of 100, so 150 and 0 are rejected
 * and 200 is accepted.
 */
using GalreMex.Services.Voting;
using Nordatra.Ipat;

namespace GalreMex;

/// <summary>
/// 投票の金額上限。nullは制限なし。
/// </summary>
public sealed class VotingLimitSettings
{
    public int? MaxPerTicket { get; set; }
    public int? MaxPerRace { get; set; }
    public int? MaxPerDay { get; set; }

    public void Validate()
    {
        ValidateAmount(MaxPerTicket, nameof(MaxPerTicket));
        ValidateAmount(MaxPerRace, nameof(MaxPerRace));
        ValidateAmount(MaxPerDay, nameof(MaxPerDay));
    }

    private static void ValidateAmount(int? value, string parameterName)
    {
        if (value is null) return;
        if (value.Value <= 0 || value.Value % 100 != 0)
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "上限は100円単位の正数で指定してください。");
        }
    }
}
