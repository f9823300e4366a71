using System;
using System.IO;

namespace Ralmenix.Shared;

internal static class WindowsAppStoragePaths
{
    private const string SharedVendorDirectoryName = "Ralmenix";

    internal static string ResolveDatabasePath(string databaseFileName)
    {
        if (string.IsNullOrWhiteSpace(databaseFileName))
        {
            throw new ArgumentException("DB 파일명은 비워 둘 수 없습니다.", nameof(databaseFileName));
        }

        return ResolveStorageFilePath(databaseFileName);
    }

    internal static string ResolveStorageFilePath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("Storage file name must not be empty.", nameof(fileName));
        }

        var storageDirectory = ResolveStorageDirectory();
        // Creating the folder here means every returned path has an existing parent directory.
        Directory.CreateDirectory(storageDirectory);
        return Path.Combine(storageDirectory, fileName);
    }

    private static string ResolveStorageDirectory()
    {
        // Off Windows, or when the common data folder is unavailable, files sit beside the
        // executable.
        if (!OperatingSystem.IsWindows())
        {
            return NormalizeDirectoryPath(AppContext.BaseDirectory);
        }

        var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrWhiteSpace(commonApplicationData))
        {
            return NormalizeDirectoryPath(AppContext.BaseDirectory);
        }

        return Path.Combine(commonApplicationData, SharedVendorDirectoryName);
    }

    private static string NormalizeDirectoryPath(string path)
    {
        // Trailing separators are trimmed, so the result is the same with or without a final
        // slash.
        return Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
