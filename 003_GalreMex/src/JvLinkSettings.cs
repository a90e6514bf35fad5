/*
 * Holds the JvLink bitness preference, its only setting.
 */
namespace GalreMex;

public class JvLinkSettings
{
    public JvLinkBitnessPreference BitnessPreference { get; set; }
}
