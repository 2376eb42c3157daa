/*
 * Paid onboarding quota counts, with OcrMode defaulting to "standard_with_location" until it is
 * assigned.
 */
namespace BatchTableRecognition.Models.User;

public sealed class PaidOnboardingSnapshot
{
    public bool Eligible { get; set; }

    public int Granted { get; set; }

    public int Remaining { get; set; }

    public int Reserved { get; set; }

    public int Consumed { get; set; }

    public string OcrMode { get; set; } = "standard_with_location";
}
