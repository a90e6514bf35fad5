/*
 * Holds one configurable web app endpoint address for feedback.
 */
namespace GalreMex;

public class FeedbackSettings
{
    public string GasWebAppUrl { get; set; } =
        "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";
}
