/*
 * Declares immutable positional records, nested in App, that carry results and settings values.
 * Most are result records pairing a success flag with a message text, one adds a config version,
 * and one maps fields of a JSON settings response. The snapshot records group printer, TCP client
 * and WebSocket settings into read-only lists.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO.Ports;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Documents;
using ListTextRange = System.Windows.Documents.TextRange;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Task = System.Threading.Tasks.Task;

namespace DalraRa;

public partial class App : Application
{
    /// <summary>
    /// Record equality compares all five values, so two evaluations match only if identity, labels,
    /// runnable flag and message all agree.
    /// </summary>
    private sealed record ServiceAutoStartEvaluation(
        string Identity,
        string TransportLabel,
        string Title,
        bool IsRunnable,
        string Message);

    internal sealed record AppEnvironmentSaveResult(bool IsSuccess, string Message);
    private sealed record AppEnvironmentServerSaveResult(bool IsSuccess, string Message, int ConfigVersion);
    /// <summary>
    /// The property-targeted attributes map the snake_case JSON names config_version and sitecode
    /// onto the generated properties during System.Text.Json deserialization, while Result binds by
    /// its own name.
    /// </summary>
    private sealed record AppEnvironmentSettingsApiResponse(
        string Result,
        [property: JsonPropertyName("config_version")] int ConfigVersion,
        [property: JsonPropertyName("sitecode")] string Sitecode);

    internal sealed record AppEnvironmentSyncResult(bool IsSuccess, string Message);
    internal sealed record AppFeatureSaveResult(bool IsSuccess, string Message);
    /// <summary>
    /// Record equality on Routes uses the list reference, so snapshots with equal route items but
    /// different list instances compare unequal.
    /// </summary>
    internal sealed record LabelPrinterSettingsSnapshot(
        bool IsEnabled,
        string ConnectionType,
        string IpAddress,
        string TransportMode,
        string TransportUrl,
        IReadOnlyList<LabelPrinterRouteSnapshot> Routes);

    /// <summary>
    /// Each wrapper holds one read-only list; equality compares that list's reference, not its
    /// elements.
    /// </summary>
    internal sealed record TcpClientSettingsSnapshot(IReadOnlyList<TcpClientSnapshot> Settings);
    internal sealed record WebSocketSettingsSnapshot(IReadOnlyList<WebSocketClientSnapshot> Settings);
}
