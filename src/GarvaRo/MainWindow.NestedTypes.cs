/*
 * Declares the small immutable records, enums and interop types that the other parts of MainWindow
 * share. The records group values to be passed around or returned as one, and the enums name fixed
 * choices. The structs and COM types mirror native layouts and so must match the native side
 * exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace GarvaRo
{
    public partial class MainWindow : Window
    {
        private sealed record ConnectivityStartupCheckResult(ConnectivityCheckResult Result, int AttemptCount, bool IsCancelled);
        private sealed record BookmarkEntry(string Title, string Url);
        private sealed record PopupChromeState(
            DockPanel LayoutRoot,
            Border NavigationBar,
            Button BackButton,
            Button ForwardButton,
            Button ReloadButton,
            Button HomeButton,
            TextBox AddressBar);
        /// <summary>
        /// The nullable flags keep a value that was never given apart from an explicit false.
        /// </summary>
        private sealed record LoginSubmitMessage(
            string Type,
            string Host,
            string Username,
            string Password,
            bool? ExplicitSelection,
            bool? AllowAutofill);
        private sealed record CredentialManagerMessage(string Type, string Host);
        private sealed record PdfDownloadRequestMessage(string Type, string Url, string FileName);
        private sealed record ScriptOperationResult(bool Success, string? Error);
        private enum StartupOverlayAction
        {
            None,
            CheckAgain,
            Exit,
            Restart
        }
        private enum BrowserSecurityIndicatorState
        {
            Unlocked,
            Locked,
            Warning
        }
        /// <summary>
        /// One RAWINPUTDEVICELIST entry as GetRawInputDeviceList fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RawInputDeviceListEntry
        {
            /// <summary>
            /// Sequential layout keeps these fields in native order, so reordering them would
            /// misread the entries; IntPtr follows the process bitness.
            /// </summary>
            public IntPtr DeviceHandle;
            public uint DeviceType;
        }
        /// <summary>
        /// The touch keyboard's COM host; ITipInvocation.Toggle shows or hides TabTip.
        /// </summary>
        [ComImport, Guid("4CE576FA-83DC-4F88-951C-9D0782B4E376")]
        private class UIHostNoLaunch
        {
        }
        /// <summary>
        /// With IUnknown-based dispatch, Toggle is the first slot after the IUnknown methods, so
        /// adding or reordering methods would call the wrong vtable entry.
        /// </summary>
        [ComImport, Guid("37C994E7-432B-4834-A2F7-DCE1F13B834B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITipInvocation
        {
            void Toggle(IntPtr hwnd);
        }
    }
}
