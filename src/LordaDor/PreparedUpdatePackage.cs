/*
 * Two immutable records carry update data: a prepared installer's paths, version and product code
 * alongside an existing product's details, and an installed product's code, name and version.
 */
using Microsoft.Win32;

namespace LordaDor;

/// <summary>
/// Record equality compares all thirteen string fields by value.
/// </summary>
internal sealed record PreparedUpdatePackage(
    string WorkDirectoryPath,
    string PackagePath,
    string InstallerPath,
    string InstallerVersion,
    string InstallerProductCode,
    string ExistingProductCode,
    string ExistingProductDisplayName,
    string ExistingProductDisplayVersion,
    string UninstallLogPath,
    string InstallerLogPath,
    string LauncherLogPath,
    string RecoveryGuidePath,
    string LauncherPath);

internal sealed record InstalledProductInfo(
    string ProductCode,
    string DisplayName,
    string DisplayVersion);
