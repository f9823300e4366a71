using System;
using Gigelink;

namespace ZVision;

/// <summary>
/// The "gigelink" camera, opened by its device key through the Gigelink SDK. An unknown key
/// throws from Start.
/// </summary>
internal sealed class ZVisionGigelinkFrameSource : IZVisionFrameSource
{
    private GigelinkCamera? camera;

    public event EventHandler<ZVisionSourceFrameEventArgs>? FrameReady;

    /// <summary>The SDK reports no error once the camera has started.</summary>
    public event EventHandler<ZVisionCameraErrorEventArgs>? CameraError
    {
        add { }
        remove { }
    }

    public void Start(string deviceId)
    {
        camera = new GigelinkCamera(deviceId);
        camera.FrameReceived += frame => FrameReady?.Invoke(this, new ZVisionSourceFrameEventArgs(frame));
        camera.Start();
    }

    public void Stop()
    {
        camera?.Dispose();
        camera = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
