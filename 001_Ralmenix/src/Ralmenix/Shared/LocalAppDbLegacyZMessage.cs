using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using SQLitePCL;

namespace Ralmenix.Shared;

internal sealed class SharedNativeLibraryAdapter : IGetFunctionPointer
{
    private readonly IntPtr library;

    public SharedNativeLibraryAdapter(string name)
    {
        library = NativeLibrary.Load(name);
    }

    public IntPtr GetFunctionPointer(string name)
    {
        // A missing export yields IntPtr.Zero rather than an exception.
        return NativeLibrary.TryGetExport(library, name, out var functionPointer)
            ? functionPointer
            : IntPtr.Zero;
    }
}

internal static class LicenseModuleAccess
{
    private const string ConfigKeyPrefix = "license_allow_";

    public static bool EnsureAllowedOrShutdown(Application application, string appId, string appName)
    {
        // Skip the check in the designer so the designer never shows the dialog or shuts down.
        if (WpfDesignMode.IsDesignMode)
        {
            return true;
        }

        if (IsAllowed(appId))
        {
            return true;
        }

        MessageBox.Show(
            $"{appName} 라이센스 권한이 없습니다.",
            "라이센스 권한 없음",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Shutdown is asynchronous, so callers must act on the false result and stop their own
        // startup.
        application.Shutdown();
        return false;
    }

    private static bool IsAllowed(string appId)
    {
        // Any failure opening the store or reading the key counts as not licensed, so a broken
        // config shuts the tool down instead of crashing it.
        try
        {
            var store = new LocalAppConfigStore();
            var moduleKey = ResolveModuleKey(appId);
            var configKey = ConfigKeyPrefix + moduleKey;
            return IsEnabled(store.TryGetConfig(configKey));
        }
        catch
        {
            return false;
        }
    }

    private static string ResolveModuleKey(string appId)
    {
        // Matching ignores case and surrounding spaces; any unlisted id maps to an empty key, so
        // it looks up "license_allow_" alone. ZMessage maps to the plural "zmessages".
        return appId.Trim().ToLowerInvariant() switch
        {
            RalmenixAppIds.ZDocs => "zdocs",
            RalmenixAppIds.ZVision => "zvision",
            RalmenixAppIds.ZMessage => "zmessages",
            RalmenixAppIds.ZView => "zview",
            _ => string.Empty,
        };
    }

    private static bool IsEnabled(string? value)
    {
        // A missing key reads as empty and is denied; only "1", "true" or "yes" (any case,
        // trimmed) grant access.
        var normalized = (value ?? string.Empty).Trim();
        return string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "yes", StringComparison.OrdinalIgnoreCase);
    }
}

internal static class WpfDesignMode
{
    public static bool IsDesignMode =>
        DesignerProperties.GetIsInDesignMode(new DependencyObject());

    public static bool IsDesignModeFor(DependencyObject dependencyObject) =>
        DesignerProperties.GetIsInDesignMode(dependencyObject) || IsDesignMode;
}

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
