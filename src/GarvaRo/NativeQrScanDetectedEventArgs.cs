/*
 * Carries the text and format name of a native QR scan to the event's subscribers.
 */
using System;

namespace GarvaRo
{
    internal sealed class NativeQrScanDetectedEventArgs : EventArgs
    {
        public NativeQrScanDetectedEventArgs(string value, string format)
        {
            Value = value;
            Format = format;
        }

        public string Value { get; }
        public string Format { get; }
    }
}
