/*
 * Status values for WebView2 runtime install and recovery; recovery adds SimulationOnly, which
 * install status lacks.
 */
namespace Ralmenix.Shared;

internal enum WebView2RuntimeInstallStatus
{
    Installed,
    RebootRequired,
    Failed
}

internal enum WebView2RuntimeRecoveryStatus
{
    Installed,
    RebootRequired,
    Failed,
    SimulationOnly
}
