/*
 * Works out whether the Windows app is installed as the "x64" or "x86" line. A value already in
 * the config store wins. Otherwise the HKLM registry value is read from the 64-bit view, then the
 * 32-bit view. If neither gives a recognized line, the current process bitness is used.
 * ResolveAndPersist saves whatever it resolved back to the store.
 */
using Microsoft.Win32;
using System;

namespace Ralmenix.Shared;

internal static class WindowsInstallLineResolver
{
    internal const string InstallLineConfigKey = "install_line";
    private const string InstallLineRegistryPath = @"SOFTWARE\Ralmenix\WindowsApp";
    private const string InstallLineRegistryValueName = "InstallLine";

    internal static string ResolveInstalledLine()
    {
        var registryLine = ReadRegistryInstallLine();
        if (!string.IsNullOrWhiteSpace(registryLine))
        {
            return registryLine;
        }

        // A 32-bit process on 64-bit Windows gets "x86" here.
        return Environment.Is64BitProcess ? "x64" : "x86";
    }

    internal static string ResolveAndPersist(LocalAppConfigStore store)
    {
        var configuredLine = NormalizeInstallLine(store.TryGetConfig(InstallLineConfigKey));
        if (!string.IsNullOrWhiteSpace(configuredLine))
        {
            return configuredLine;
        }

        var resolvedLine = ResolveInstalledLine();
        // After this, later calls return the stored value and no longer read the registry.
        store.SaveConfig(InstallLineConfigKey, resolvedLine);
        return resolvedLine;
    }

    private static string? ReadRegistryInstallLine()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // The 32-bit view is read only when the 64-bit view gives no recognized value.
        return NormalizeInstallLine(ReadRegistryString(RegistryView.Registry64))
            ?? NormalizeInstallLine(ReadRegistryString(RegistryView.Registry32));
    }

    private static string? ReadRegistryString(RegistryView view)
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = hklm.OpenSubKey(InstallLineRegistryPath);
            return key?.GetValue(InstallLineRegistryValueName)?.ToString();
        }
        catch
        {
            // A failure opening or reading the key counts as no value.
            return null;
        }
    }

    private static string? NormalizeInstallLine(string? value)
    {
        // " X64 " maps to "x64"; null, empty or any other text maps to null.
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "x64" => "x64",
            "x86" => "x86",
            _ => null,
        };
    }
}
