// Stand-in for AForge.Video (AForge.NET is served by no registry): only the event types that
// ZVision and the ZDocs scan window use.
using System.Drawing;

namespace AForge.Video;

public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

public delegate void VideoSourceErrorEventHandler(object sender, VideoSourceErrorEventArgs eventArgs);

public delegate void PlayingFinishedEventHandler(object sender, ReasonToFinishPlaying reason);

public enum ReasonToFinishPlaying
{
    EndOfStreamReached,
    StoppedByUser,
    DeviceLost,
    VideoSourceError
}

public sealed class NewFrameEventArgs : EventArgs
{
    public NewFrameEventArgs(Bitmap frame)
    {
        Frame = frame;
    }

    /// <summary>Valid only while the handler runs.</summary>
    public Bitmap Frame { get; }
}

public sealed class VideoSourceErrorEventArgs : EventArgs
{
    public VideoSourceErrorEventArgs(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
