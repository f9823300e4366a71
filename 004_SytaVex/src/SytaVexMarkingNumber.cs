namespace SytaVex;

internal static class SytaVexMarkingNumber
{
    public const int MaximumSequence = 9999;

    /// <summary>
    /// On failure, value is Empty and errorMessage holds the Korean text. On success, errorMessage
    /// is empty.
    /// </summary>
    public static bool TryCreate(string? baseNumber, string? sequenceText, out SytaVexMarkingValue value, out string errorMessage)
    {
        // The base stays a string, so leading zeros survive.
        var normalizedBase = (baseNumber ?? string.Empty).Trim();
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

        // The sequence is zero-padded to four digits, so base "123" with sequence "7" gives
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
    public static SytaVexMarkingValue Empty { get; } = new(string.Empty, 0, string.Empty, string.Empty);
}
