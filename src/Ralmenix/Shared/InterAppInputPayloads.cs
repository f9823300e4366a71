/*
 * Three records carry an input value and its source for scanner, NFC and laser input, and each has
 * a Create factory that adds a timestamp string from KstTime.NowIsoString.
 */
namespace Ralmenix.Shared;

internal sealed record InterAppScannerInputPayload(string Value, string Source, string ReceivedAtUtc)
{
    /// <summary>
    /// The stamp is taken when Create runs, not when the device read the value, while the
    /// positional constructor lets callers pass their own ReceivedAtUtc.
    /// </summary>
    public static InterAppScannerInputPayload Create(string value, string source)
    {
        return new InterAppScannerInputPayload(value, source, KstTime.NowIsoString());
    }
}

internal sealed record InterAppNfcInputPayload(string Value, string Source, string ReceivedAtUtc)
{
    public static InterAppNfcInputPayload Create(string value, string source)
    {
        return new InterAppNfcInputPayload(value, source, KstTime.NowIsoString());
    }
}

internal sealed record InterAppLaserInputPayload(string Value, string Source, string ReceivedAtUtc)
{
    public static InterAppLaserInputPayload Create(string value, string source)
    {
        return new InterAppLaserInputPayload(value, source, KstTime.NowIsoString());
    }
}
