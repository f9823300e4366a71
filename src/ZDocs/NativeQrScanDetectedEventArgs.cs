/*
 * Event data for a detected QR scan, holding its value and format strings, both fixed at
 * construction.
 */
using System;

namespace ZDocs;

internal sealed class NativeQrScanDetectedEventArgs : EventArgs
{
    /// <summary>
    /// Neither argument is checked, so null is stored as given.
    /// </summary>
    public NativeQrScanDetectedEventArgs(string value, string format)
    {
        Value = value;
        Format = format;
    }

    public string Value { get; }
    public string Format { get; }
}
