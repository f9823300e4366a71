/*
 * Declares the immutable snapshot records nested in App that carry configuration as plain values:
 * per-item records for label print routes, TCP clients and their tags, and wrapper records that
 * hold whole lists of serial, Modbus client and app call route settings. The records are
 * positional, so callers build them through the constructor and can derive altered copies with
 * with-expressions instead of mutating a shared instance.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using WpfMessageBox   = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage  = System.Windows.MessageBoxImage;
using WpfApplication  = System.Windows.Application;
using WpfButton       = System.Windows.Controls.Button;
using WpfCheckBox     = System.Windows.Controls.CheckBox;
using WpfComboBox     = System.Windows.Controls.ComboBox;
using WpfGrid         = System.Windows.Controls.Grid;
using WpfLabel        = System.Windows.Controls.Label;
using WpfTextBlock    = System.Windows.Controls.TextBlock;
using WpfTextBox      = System.Windows.Controls.TextBox;
using WpfBrush        = System.Windows.Media.Brush;
using WpfBrushes      = System.Windows.Media.Brushes;
using WpfColor        = System.Windows.Media.Color;
using WpfUserControl  = System.Windows.Controls.UserControl;
using WpfRadioButton  = System.Windows.Controls.RadioButton;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace DalraRa;

/// <summary>
/// The DalraRa runtime platform. It:
/// 1. reads the local or cloud configuration;
/// 2. runs the TCP / WebSocket / COM / Modbus roles as configured;
/// 3. handles barcode scanners and QR bridging;
/// 4. takes UI control commands and pushes the runtime status back;
/// 5. holds the configuration of app calls, barcodes, print routes and API routes.
/// </summary>
public partial class App : WpfApplication
{
    internal sealed partial record SerialSettingsSnapshot(IReadOnlyList<SerialFeatureSnapshot> Settings);

    /// <summary>
    /// Wraps the Modbus client list so it travels as one value; record equality compares Settings
    /// with the list's own Equals, which for arrays and List&lt;T&gt; is reference identity, so
    /// equal contents in different lists are not equal.
    /// </summary>
    internal sealed record ModbusClientSettingsSnapshot(IReadOnlyList<ModbusClientSnapshot> Settings);

    /// <summary>
    /// Same wrapper pattern for app call routes, with the same reference-based comparison of the
    /// Routes list.
    /// </summary>
    internal sealed record AppCallRouteSettingsSnapshot(IReadOnlyList<AppCallRouteSnapshot> Routes);

    /// <summary>
    /// One label print route held entirely as strings plus IsEnabled and SortOrder; nothing here
    /// validates or trims the values.
    /// </summary>
    internal sealed record LabelPrinterRouteSnapshot(
        string RouteKey,
        string RouteName,
        string TemplateCode,
        string ResultMode,
        string PipeName,
        string JsFunction,
        string LocalDbKey,
        bool IsEnabled,
        int SortOrder);

    /// <summary>
    /// Port stays a string, so no numeric or range check happens at construction; ServiceAutoStart
    /// is false whenever a caller omits it.
    /// </summary>
    internal sealed record TcpClientSnapshot(
        string ClientKey,
        string AppCallLabel,
        string MesUuid,
        string IpAddress,
        string Port,
        IReadOnlyList<TcpClientTagSnapshot> Tags,
        bool IsEnabled,
        int SortOrder,
        bool ServiceAutoStart = false);

    /// <summary>
    /// A tag built with only TagName and Address gets FunctionCode "3" and DataType "word" from
    /// these defaults.
    /// </summary>
    internal sealed record TcpClientTagSnapshot(
        string TagName,
        string Address,
        string FunctionCode = "3",
        string DataType     = "word");

    internal sealed partial record WebSocketClientSnapshot(
        string ClientKey,
        string OwnerApp,
        string MesUuid,
        string WebSocketUrl,
        bool IsEnabled,
        int SortOrder,
        bool ServiceAutoStart = false);
}
