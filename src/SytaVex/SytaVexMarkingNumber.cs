/*
 * Builds a marking number by joining a digit-only base to a sequence from 1 to 9999 padded to four
 * digits. TryCreate reports failure through an error message instead of throwing.
 * SytaVexStartupValueResolver reuses TryCreate to validate startup values and keeps only the base
 * and the parsed sequence.
 */
namespace SytaVex;

internal static class SytaVexMarkingNumber
{
    public const int MaximumSequence = 9999;

    public static bool TryCreate(string? baseNumber, string? sequenceText, out SytaVexMarkingValue value, out string errorMessage)
    {
        var normalizedBase = (baseNumber ?? string.Empty).Trim();
        // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
        if (normalizedBase.Length == 0 || normalizedBase.Any(character => !char.IsDigit(character)))
        {
            value = SytaVexMarkingValue.Empty;
            errorMessage = "기준정보는 숫자로 입력해 주세요.";
            return false;
        }

        if (!int.TryParse((sequenceText ?? string.Empty).Trim(), out var sequence)
            || sequence < 1
            || sequence > MaximumSequence)
        {
            value = SytaVexMarkingValue.Empty;
            errorMessage = "순번은 1부터 9999 사이로 입력해 주세요.";
            return false;
        }

        // For example, base "123" with sequence 7 gives "0007", so the marking number is
        // "1230007".
        var sequenceOutput = sequence.ToString("D4");
        value = new SytaVexMarkingValue(normalizedBase, sequence, sequenceOutput, normalizedBase + sequenceOutput);
        errorMessage = string.Empty;
        return true;
    }
}

internal sealed record SytaVexMarkingValue(
    string BaseNumber,
    int Sequence,
    string SequenceText,
    string MarkingNumber)
{
    /// <summary>
    /// Every failure path returns this value, so the out value is never null.
    /// </summary>
    public static SytaVexMarkingValue Empty { get; } = new(string.Empty, 0, string.Empty, string.Empty);
}

/// <summary>
/// Start values taken from DalraRa's laser runtime context.
/// </summary>
internal sealed record SytaVexStartupValue(string BaseNumber, int Sequence);

internal static class SytaVexStartupValueResolver
{
    /// <summary>
    /// DalraRa's serial is serialHead followed by nextStartNo padded to digits. SytaVex always
    /// writes four sequence digits, so any other width is refused.
    /// </summary>
    public static bool TryResolve(string serialHead, int nextStartNo, int digits, out SytaVexStartupValue value)
    {
        // A width of 4 matches TryCreate's D4 padding, and a nextStartNo of 0 or above 9999 still
        // fails inside TryCreate, whose error message is discarded here.
        if (digits == 4 &&
            SytaVexMarkingNumber.TryCreate(serialHead, nextStartNo.ToString(), out var markingValue, out _))
        {
            value = new SytaVexStartupValue(markingValue.BaseNumber, markingValue.Sequence);
            return true;
        }

        value = new SytaVexStartupValue(string.Empty, 0);
        return false;
    }
}
