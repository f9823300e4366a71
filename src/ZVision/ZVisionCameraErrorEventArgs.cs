using System;

namespace ZVision;

/// <summary>
/// Carries only text. No error code or exception object travels with it.
/// </summary>
internal sealed class ZVisionCameraErrorEventArgs : EventArgs
{
    public ZVisionCameraErrorEventArgs(string message)
    {
        Message = message;
    }

    public string Message { get; }
}
