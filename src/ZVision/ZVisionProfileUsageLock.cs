/*
 * Holds a named, system-wide mutex for each normalized profile id, so only one process uses a
 * profile at a time. TryAcquire tries without waiting and returns an owning instance that releases
 * the mutex on Dispose. IsInUse probes by acquiring and releasing at once.
 */
using System;
using System.Threading;

namespace ZVision;

/// <summary>
/// Cross-process guard for one ZVision settings profile.
/// </summary>
internal sealed class ZVisionProfileUsageLock : IDisposable
{
    private readonly Mutex mutex;
    private bool ownsLock;

    private ZVisionProfileUsageLock(Mutex mutex)
    {
        this.mutex = mutex;
        ownsLock = true;
    }

    public static bool TryAcquire(
        ZVisionSettingsProfile settingsProfile,
        out ZVisionProfileUsageLock? profileLock)
    {
        profileLock = null;
        // The Global\ prefix makes the name visible across sessions. Passing false for initial
        // ownership means ownership comes only from WaitOne.
        Mutex mutex = new(false, BuildMutexName(settingsProfile));
        try
        {
            // A zero timeout returns at once when another owner holds the mutex.
            if (!mutex.WaitOne(0))
            {
                mutex.Dispose();
                return false;
            }
        }
        catch (AbandonedMutexException)
        {
            // The process that owned the profile exited unexpectedly. Ownership
            // still passes to this process.
        }

        profileLock = new ZVisionProfileUsageLock(mutex);
        return true;
    }

    /// <summary>
    /// The calling thread can re-enter a mutex it already holds, so in that case IsInUse reports
    /// false.
    /// </summary>
    public static bool IsInUse(ZVisionSettingsProfile settingsProfile)
    {
        if (!TryAcquire(settingsProfile, out ZVisionProfileUsageLock? profileLock))
        {
            return true;
        }

        profileLock?.Dispose();
        return false;
    }

    public void Dispose()
    {
        // ownsLock makes a second Dispose skip the release. The ApplicationException that
        // ReleaseMutex throws for a non-owning thread is ignored.
        if (ownsLock)
        {
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            ownsLock = false;
        }

        mutex.Dispose();
    }

    private static string BuildMutexName(ZVisionSettingsProfile settingsProfile)
    {
        // Upper-casing maps ids that differ only in case to the same mutex.
        string normalizedProfile = ZVisionSettingsProfile.NormalizeProfileId(settingsProfile.Id);
        return @"Global\Ralmenix.ZVision.Profile." + normalizedProfile.ToUpperInvariant();
    }
}
