using System;
using AForge.Video;
using AForge.Video.DirectShow;

namespace ZVision;

/// <summary>
/// The "local" camera: a DirectShow video input device opened by its moniker. A source error or
/// the end of playing is reported as a camera error, which arms the window's reconnect.
/// </summary>
internal sealed class ZVisionLocalCameraFrameSource : IZVisionFrameSource
{
    private VideoCaptureDevice? captureDevice;

    public event EventHandler<ZVisionSourceFrameEventArgs>? FrameReady;

    public event EventHandler<ZVisionCameraErrorEventArgs>? CameraError;

    public void Start(string deviceId)
    {
        captureDevice = new VideoCaptureDevice(deviceId);
        captureDevice.NewFrame += OnNewFrame;
        captureDevice.VideoSourceError += OnVideoSourceError;
        captureDevice.PlayingFinished += OnPlayingFinished;
        captureDevice.Start();
    }

    public void Stop()
    {
        var device = captureDevice;
        captureDevice = null;
        if (device is null)
        {
            return;
        }

        // The handlers are detached first, so stopping raises nothing.
        device.NewFrame -= OnNewFrame;
        device.VideoSourceError -= OnVideoSourceError;
        device.PlayingFinished -= OnPlayingFinished;
        device.SignalToStop();
        device.WaitForStop();
    }

    public void Dispose()
    {
        Stop();
    }

    private void OnNewFrame(object sender, NewFrameEventArgs eventArgs)
    {
        FrameReady?.Invoke(this, new ZVisionSourceFrameEventArgs(eventArgs.Frame));
    }

    private void OnVideoSourceError(object sender, VideoSourceErrorEventArgs eventArgs)
    {
        CameraError?.Invoke(this, new ZVisionCameraErrorEventArgs($"카메라 오류: {eventArgs.Description}"));
    }

    private void OnPlayingFinished(object sender, ReasonToFinishPlaying reason)
    {
        CameraError?.Invoke(this, new ZVisionCameraErrorEventArgs($"카메라 중단: {reason}"));
    }
}
