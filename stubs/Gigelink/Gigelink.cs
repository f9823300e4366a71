// Device stand-in for the Gigelink camera SDK (no SDK for these cameras exists here). The cameras
// are the subfolders of the folder named by the environment variable GIGELINK_STANDIN_DIR; a
// camera delivers the image files of its subfolder in name order, one every 100 ms, cycling.
using System.Drawing;

namespace Gigelink;

public sealed record GigelinkDevice(string Key, string DisplayName, string ModelName, string SerialNumber, string UserId);

public static class GigelinkCameraList
{
    internal static string? RootDirectory => Environment.GetEnvironmentVariable("GIGELINK_STANDIN_DIR");

    public static IReadOnlyList<GigelinkDevice> Discover()
    {
        var root = RootDirectory;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return [];
        }

        return Directory.GetDirectories(root)
            .Select(Path.GetFileName)
            .Order(StringComparer.Ordinal)
            .Select(name => new GigelinkDevice(name!, name!, "", "", ""))
            .ToList();
    }
}

public sealed class GigelinkCamera : IDisposable
{
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".bmp"];

    private readonly string[] imagePaths;
    private readonly ManualResetEventSlim stopEvent = new(false);
    private Thread? thread;

    public GigelinkCamera(string key)
    {
        var root = GigelinkCameraList.RootDirectory;
        var folder = string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, key);
        if (folder is null || !Directory.Exists(folder))
        {
            throw new InvalidOperationException($"Gigelink camera '{key}' was not found.");
        }

        imagePaths = Directory.GetFiles(folder)
            .Where(path => ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (imagePaths.Length == 0)
        {
            throw new InvalidOperationException($"Gigelink camera '{key}' delivers no image.");
        }
    }

    /// <summary>The bitmap is valid only during the call.</summary>
    public event Action<Bitmap>? FrameReceived;

    public void Start()
    {
        thread = new Thread(WorkerThread) { IsBackground = true, Name = "Gigelink stand-in capture" };
        thread.Start();
    }

    public void Dispose()
    {
        stopEvent.Set();
        thread?.Join();
        thread = null;
    }

    private void WorkerThread()
    {
        var index = 0;
        do
        {
            using (var frame = new Bitmap(imagePaths[index]))
            {
                FrameReceived?.Invoke(frame);
            }

            index = (index + 1) % imagePaths.Length;
        }
        while (!stopEvent.Wait(FrameInterval));
    }
}
