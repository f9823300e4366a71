using System;
using System.Text;

namespace GarvaRo;

/// <summary>
/// Collects the characters a keyboard-wedge scanner types in quick succession. A key that comes
/// more than MaxKeyIntervalMilliseconds after the previous one starts a new value, so ordinary
/// typing never builds one up. Enter or IdleCompletionDelay without a key ends the value, and only
/// a value of at least MinimumValueLength characters counts as a scan.
/// </summary>
internal sealed class KeyboardBarcodeInputBuffer
{
    private const int MaxKeyIntervalMilliseconds = 50;
    private const int MinimumValueLength = 4;
    private readonly StringBuilder value = new();

    public static TimeSpan IdleCompletionDelay { get; } = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Timestamps are in milliseconds like KeyEventArgs.Timestamp; a negative previous timestamp
    /// means no earlier key.
    /// </summary>
    public void Append(char character, int timestamp, int previousTimestamp)
    {
        if (previousTimestamp < 0 || unchecked(timestamp - previousTimestamp) > MaxKeyIntervalMilliseconds)
        {
            value.Clear();
        }

        value.Append(character);
    }

    /// <summary>
    /// Returns the finished value, or null when too few fast keys were collected, and empties the
    /// buffer either way.
    /// </summary>
    public string? TakeValue()
    {
        var completedValue = value.Length >= MinimumValueLength ? value.ToString() : null;
        value.Clear();
        return completedValue;
    }
}
