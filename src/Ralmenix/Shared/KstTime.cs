using System;
using System.Globalization;

namespace Ralmenix.Shared;

/// <summary>
/// Korea Standard Time (+09:00) clock. Time stamps are round-trip "O" text with an explicit
/// offset, so stored strings of the same offset compare in time order.
/// </summary>
internal static class KstTime
{
    public static readonly TimeSpan Offset = TimeSpan.FromHours(9);

    public static DateTimeOffset Now => DateTimeOffset.UtcNow.ToOffset(Offset);

    public static DateTime NowDateTime => Now.DateTime;

    public static DateTimeOffset FromUtc(DateTime utc)
    {
        return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToOffset(Offset);
    }

    public static string NowIsoString()
    {
        return Now.ToString("O", CultureInfo.InvariantCulture);
    }
}
