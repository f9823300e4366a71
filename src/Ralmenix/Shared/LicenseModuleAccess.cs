/*
 * Gates an app's startup on a per-module license flag in local config. EnsureAllowedOrShutdown
 * skips the check in the WPF designer. Otherwise it reads the key "license_allow_" plus a module
 * key mapped from the app id. A denied app sees a warning box, then Shutdown is called and false
 * is returned so the caller can stop its own startup.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Ralmenix.Shared;

internal static class LicenseModuleAccess
{
    private const string ConfigKeyPrefix = "license_allow_";

    public static bool EnsureAllowedOrShutdown(Application application, string appId, string appName)
    {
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
        application.Shutdown();
        return false;
    }

    private static bool IsAllowed(string appId)
    {
        try
        {
            // Any exception from creating the store or reading the key falls to the catch and
            // counts as not allowed.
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
        // The id is trimmed and lowercased first, so " ZDocs " matches ZDocs. Note "zmessage" maps
        // to "zmessages", giving key "license_allow_zmessages". Unmapped ids give an empty module
        // key, so the lookup uses the bare prefix.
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
        // A missing value becomes empty and is rejected. Only "1", "true" or "yes" in any casing
        // pass, so "0", "no" or "on" deny.
        var normalized = (value ?? string.Empty).Trim();
        return string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "yes", StringComparison.OrdinalIgnoreCase);
    }
}

internal static class WpfDesignMode
{
    /// <summary>
    /// A new DependencyObject is created on each read to query the default design-mode value.
    /// </summary>
    public static bool IsDesignMode =>
        DesignerProperties.GetIsInDesignMode(new DependencyObject());

    /// <summary>
    /// True if either the given object or the default reports design mode.
    /// </summary>
    public static bool IsDesignModeFor(DependencyObject dependencyObject) =>
        DesignerProperties.GetIsInDesignMode(dependencyObject) || IsDesignMode;
}
