// Device stand-in for AForge.Video.DirectShow (AForge.NET is served by no registry). There is no
// DirectShow here: the only "video input device" is the image file named by the environment
// variable AFORGE_STANDIN_IMAGE, and capturing replays that image every 100 ms. Without the
// variable no device is listed.
using System.Collections;
using System.Drawing;
using AForge.Video;

namespace AForge.Video.DirectShow;

public static class FilterCategory
{
    public static readonly Guid VideoInputDevice = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
}

public sealed class FilterInfo
{
    public FilterInfo(string name, string monikerString)
    {
        Name = name;
        MonikerString = monikerString;
    }

    public string Name { get; }

    public string MonikerString { get; }
}

public sealed class FilterInfoCollection : IEnumerable
{
    private readonly List<FilterInfo> filters = [];

    public FilterInfoCollection(Guid category)
    {
        var imagePath = Environment.GetEnvironmentVariable("AFORGE_STANDIN_IMAGE");
        if (category == FilterCategory.VideoInputDevice && File.Exists(imagePath))
        {
            filters.Add(new FilterInfo("Stand-in Camera", Path.GetFullPath(imagePath)));
        }
    }

    public IEnumerator GetEnumerator() => filters.GetEnumerator();
}

public sealed class VideoCapabilities
{
    public VideoCapabilities(Size frameSize)
    {
        FrameSize = frameSize;
    }

    public Size FrameSize { get; }
}

public sealed class VideoCaptureDevice
{
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);

    private readonly string deviceMoniker;
    private readonly ManualResetEventSlim stopEvent = new(false);
    private Thread? thread;

    public VideoCaptureDevice(string deviceMoniker)
    {
        this.deviceMoniker = deviceMoniker;
    }

    public event NewFrameEventHandler? NewFrame;

    public event VideoSourceErrorEventHandler? VideoSourceError;

    public event PlayingFinishedEventHandler? PlayingFinished;

    /// <summary>The stand-in offers no capability list, so callers keep the default size.</summary>
    public VideoCapabilities[] VideoCapabilities { get; } = [];

    /// <summary>Kept as set; an image file has one size.</summary>
    public VideoCapabilities? VideoResolution { get; set; }

    public bool IsRunning => thread is { IsAlive: true };

    public void Start()
    {
        thread = new Thread(WorkerThread) { IsBackground = true, Name = "AForge stand-in capture" };
        thread.Start();
    }

    public void SignalToStop()
    {
        stopEvent.Set();
    }

    public void WaitForStop()
    {
        thread?.Join();
        thread = null;
    }

    public void Stop()
    {
        SignalToStop();
        WaitForStop();
    }

    private void WorkerThread()
    {
        Bitmap frame;
        try
        {
            frame = new Bitmap(deviceMoniker);
        }
        catch (Exception ex)
        {
            VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs(ex.Message));
            PlayingFinished?.Invoke(this, ReasonToFinishPlaying.VideoSourceError);
            return;
        }

        using (frame)
        {
            do
            {
                NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
            }
            while (!stopEvent.Wait(FrameInterval));
        }
    }
}
