using System;

namespace ZVision;

/// <summary>Transport-neutral source contract used by calibration and runtime.</summary>
internal interface IZVisionFrameSource : IDisposable
{
    /// <summary>
    /// Event names are the whole contract; the transport behind a source is left to
    /// implementations.
    /// </summary>
    event EventHandler<ZVisionSourceFrameEventArgs>? FrameReady;

    event EventHandler<ZVisionCameraErrorEventArgs>? CameraError;

    void Start(string deviceId);

    void Stop();
}
