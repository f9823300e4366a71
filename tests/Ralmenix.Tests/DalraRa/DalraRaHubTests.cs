using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DalraRa;
using Ralmenix.Shared;
using Xunit;

namespace Ralmenix.Tests.DalraRa;

/// <summary>
/// DalraRaHub as App.OnStartup wires it, on the test run's local.db; its sends are collected
/// instead of going to a pipe.
/// </summary>
public class DalraRaHubTests
{
    /// <summary>
    /// The same keys feed the D001 and D002 templates, so the command counts asserted below depend
    /// on every field being present.
    /// </summary>
    private const string ProductData = "{\"productName\":\"볼트\",\"productCode\":\"P-100\",\"productionDate\":\"2025-01-02\",\"quantity\":50,\"productionLot\":\"L7\",\"workerName\":\"김\",\"qrContent\":\"QR-1\"}";

    [Fact]
    public void Prepare_request_is_answered_with_the_startup_context_of_local_db()
    {
        var (hub, sent, store, _) = CreateHub();
        store.SaveConfig("site_server_url", "https://site");
        // The padded, lowercase " pop " must come back as "POP", and "1" must come back as a true
        // developer flag.
        store.SaveConfig("web_mode", " pop ");
        store.SaveConfig("is_developer_device", "1");
        var request = InterAppMessage.Create("garvaro", "dalrara", "app.prepare.request", JsonSerializer.Serialize(InterAppPrepareRequestPayload.Create("garvaro")));

        hub.HandleMessage(request);

        var reply = Assert.Single(sent);
        // A reply swaps From and To and links back through ReplyToMessageId.
        Assert.Equal(("dalrara", "garvaro", "app.prepare.result", request.MessageId), (reply.FromAppId, reply.ToAppId, reply.MessageType, reply.ReplyToMessageId));
        var result = reply.DeserializePayload<InterAppPrepareResultPayload>()!;
        Assert.True(result.Success);
        Assert.Equal(new InterAppPrepareStartupContextPayload("https://site", "POP", true), result.StartupContext);
    }

    [Fact]
    public void BarcodePrint_with_a_return_to_works_route_is_answered_with_its_command_count()
    {
        var (hub, sent, store, uuid) = CreateHub();
        SavePrinter(store, uuid, true, "return_to_works");

        // An empty PRINT_NAME and a lowercase "d002" still resolve by template code. D001 builds
        // 18 commands and D002 builds 15.
        var d001 = BridgeCall("barcodePrint", "{\"PRINT_NAME\":\"\",\"TEMPLATE_CODE\":\"D001\",\"DATA\":" + ProductData + "}");
        hub.HandleMessage(d001);
        hub.HandleMessage(BridgeCall("barcodePrint", "{\"TEMPLATE_CODE\":\"d002\",\"DATA\":" + ProductData + "}"));

        Assert.Equal(2, sent.Count);
        Assert.Equal(("garvaro", "app.bridge.result", d001.MessageId), (sent[0].ToAppId, sent[0].MessageType, sent[0].ReplyToMessageId));
        var result = sent[0].DeserializePayload<InterAppBridgeResultPayload>()!;
        Assert.True(result.Success);
        Assert.Equal("barcodePrint", result.Method);
        using var payload = JsonDocument.Parse(result.PayloadJson);
        Assert.Equal("route-D001", payload.RootElement.GetProperty("routeName").GetString());
        Assert.Equal(18, payload.RootElement.GetProperty("commandCount").GetInt32());
        using var d002 = JsonDocument.Parse(sent[1].DeserializePayload<InterAppBridgeResultPayload>()!.PayloadJson);
        Assert.Equal(15, d002.RootElement.GetProperty("commandCount").GetInt32());
    }

    [Fact]
    public void BarcodePrint_failures_are_answered_only_when_the_route_asks_for_the_result()
    {
        var (hub, sent, store, uuid) = CreateHub();
        SavePrinter(store, uuid, true, "none");
        var unknown = "{\"TEMPLATE_CODE\":\"D999\",\"DATA\":" + ProductData + "}";

        // The service itself reports TEMPLATE_NOT_FOUND, yet with result mode "none" the hub
        // answers neither that failure nor the success that follows.
        Assert.Equal("TEMPLATE_NOT_FOUND", new DalraRaBarcodePrintService(store, uuid).HandleBridgeCall(unknown).ErrorCode);
        hub.HandleMessage(BridgeCall("barcodePrint", unknown));
        hub.HandleMessage(BridgeCall("barcodePrint", "{\"TEMPLATE_CODE\":\"D001\",\"DATA\":" + ProductData + "}"));
        Assert.Empty(sent);

        // A disabled printer on a route that asks for results is answered as a failure with
        // PRINTER_NOT_FOUND.
        SavePrinter(store, uuid, false, "return_to_works");
        hub.HandleMessage(BridgeCall("barcodePrint", "{\"TEMPLATE_CODE\":\"D001\",\"DATA\":" + ProductData + "}"));

        var result = Assert.Single(sent).DeserializePayload<InterAppBridgeResultPayload>()!;
        Assert.False(result.Success);
        Assert.Equal("PRINTER_NOT_FOUND", result.ErrorCode);
    }

    [Fact]
    public void Bridge_calls_without_a_method_or_a_handler_are_answered_as_failed_and_the_hub_goes_on()
    {
        var (hub, sent, _, _) = CreateHub();
        // The call has no method property. Its reply carries an empty Method, and the prepare
        // request sent afterwards shows the hub still serves.
        var noMethod = InterAppMessage.Create("garvaro", "dalrara", "app.bridge.call", "{\"sourceAppId\":\"garvaro\",\"payloadJson\":\"{}\"}");
        var setSetting = BridgeCall("setSetting", "{}");

        hub.HandleMessage(noMethod);
        hub.HandleMessage(setSetting);
        hub.HandleMessage(InterAppMessage.Create("garvaro", "dalrara", "app.prepare.request", JsonSerializer.Serialize(InterAppPrepareRequestPayload.Create("garvaro"))));

        Assert.Equal(3, sent.Count);
        Assert.Equal([noMethod.MessageId, setSetting.MessageId], sent.Take(2).Select(reply => reply.ReplyToMessageId));
        var results = sent.Take(2).Select(reply => reply.DeserializePayload<InterAppBridgeResultPayload>()!).ToArray();
        Assert.Equal([string.Empty, "setSetting"], results.Select(result => result.Method));
        Assert.All(results, result => Assert.False(result.Success));
        Assert.Equal("app.prepare.result", sent[2].MessageType);
    }

    [Fact]
    public void Scans_go_to_garvaro_by_the_stored_hid_rules()
    {
        var (hub, sent, store, _) = CreateHub();
        // The path carries VID_05E0 and PID_1200, which the stored rules must match.
        const string device = @"\\?\HID#VID_05E0&PID_1200#7&1a2b&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91405dd}";
        string[] Forward(string kind, string mode, bool excluded)
        {
            store.ReplaceHidDeviceRules([new LocalHidDeviceRuleEntry(1, "05e0", "1200", kind, mode, "reader", true, "", "")]);
            // The exclude rule has an empty Pid, and it still blocks the device by VID alone.
            store.ReplaceHidDeviceExcludeRules(excluded ? [new LocalHidDeviceExcludeRuleEntry(1, "05E0", "", "reader", "test", true, "", "")] : []);
            sent.Clear();
            hub.ForwardScan("A-123", device);
            return sent.Select(m => m.MessageType).ToArray();
        }

        // Kind "scanner" maps to scanner input and "NFC" maps to NFC input. Mode "hid_direct" is
        // not forwarded, and neither is a device with no matching rule.
        Assert.Equal(["app.scanner.input"], Forward("scanner", "rawinput", false));
        var scan = sent[0].DeserializePayload<InterAppScannerInputPayload>()!;
        Assert.Equal(("garvaro", "A-123", device), (sent[0].ToAppId, scan.Value, scan.Source));
        Assert.Equal(["app.nfc.input"], Forward("NFC", "rawinput", false));
        Assert.Empty(Forward("scanner", "rawinput", true));
        Assert.Empty(Forward("scanner", "hid_direct", false));
        store.ReplaceHidDeviceRules([]);
        sent.Clear();
        hub.ForwardScan("A-123", device);
        Assert.Empty(sent);
    }

    [Fact]
    public async Task Modbus_clients_marked_for_auto_start_are_read_once_and_logged()
    {
        var (hub, _, store, uuid) = CreateHub();
        // Port 0 lets the OS pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        var connections = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Connections are served one at a time. The counter proves that only the
                // auto-start client connected.
                using var client = await listener.AcceptTcpClientAsync();
                Interlocked.Increment(ref connections);
                var stream = client.GetStream();
                var request = new byte[12];
                // A Modbus TCP read request is 12 bytes: a 7-byte MBAP header, then function code,
                // start address and register count.
                await stream.ReadExactlyAsync(request);
                // FC3 reply with one register holding 0x1234.
                await stream.WriteAsync(new byte[] { request[0], request[1], 0, 0, 0, 5, request[6], 3, 2, 0x12, 0x34 });
            }
        });
        // Trace is process-wide, so a unique key lets the assertion pick this client's line out
        // from other tests' output.
        var autoKey = "mb-auto-" + Guid.NewGuid().ToString("N");
        // Only the first flag after the tags differs between the entries. The second entry must
        // never be read.
        store.SaveModbusClientSettings(uuid,
        [
            new LocalModbusClientEntry(0, autoKey, "", "", "127.0.0.1", port, "1", "", [new LocalTcpClientTagEntry("TEMP", "40001")], true, true, 1),
            new LocalModbusClientEntry(0, "mb-manual", "", "", "127.0.0.1", port, "1", "", [new LocalTcpClientTagEntry("TEMP", "40001")], false, true, 2),
        ]);
        using var trace = new TraceCapture();

        try
        {
            // The wait caps the test at 20 s. Stopping the listener in finally ends the accept
            // loop.
            await hub.ReadAutoStartModbusAsync().WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            listener.Stop();
        }

        Assert.Equal(1, connections);
        var line = Assert.Single(trace.Lines, line => line.Contains(autoKey));
        Assert.Contains("SUCCESS=True", line);
        // 0x1234 is 4660 in decimal.
        Assert.Contains("TEMP@40001=4660", line);
    }

    /// <summary>
    /// A fresh uuid per call keeps settings saved under it apart from other tests that share
    /// local.db.
    /// </summary>
    internal static (DalraRaHub Hub, List<InterAppMessage> Sent, LocalAppConfigStore Store, string Uuid) CreateHub()
    {
        var store = new LocalAppConfigStore();
        var uuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        var sent = new List<InterAppMessage>();
        var hub = new DalraRaHub(store, uuid, message =>
        {
            // The hub may send from other threads, so appends are locked.
            lock (sent)
            {
                sent.Add(message);
            }

            // Every send reports delivered.
            return Task.FromResult(true);
        });
        return (hub, sent, store, uuid);
    }

    private static void SavePrinter(LocalAppConfigStore store, string uuid, bool enabled, string resultMode)
    {
        // Two enabled routes map template D001 and template D002, both with the given result mode.
        store.SaveLabelPrinterSettings(uuid, new LocalLabelPrinterFeatureSettings(enabled, "usb", "", "none", "",
        [
            new LocalLabelPrinterRouteEntry(0, "r1", "route-D001", "D001", resultMode, "", "", "", true, 1),
            new LocalLabelPrinterRouteEntry(0, "r2", "route-D002", "D002", resultMode, "", "", "", true, 2),
        ]));
    }

    private static InterAppMessage BridgeCall(string method, string payloadJson)
    {
        var call = InterAppBridgeCallPayload.Create("garvaro", "main", "https://site/page", method, payloadJson, true);
        return InterAppMessage.Create("garvaro", "dalrara", "app.bridge.call", JsonSerializer.Serialize(call));
    }

    /// <summary>
    /// Collects the Trace lines written while it is alive (DalraRaHub.Log writes there).
    /// </summary>
    internal sealed class TraceCapture : TraceListener
    {
        /// <summary>
        /// A concurrent queue, because Trace writers may run on threads other than the test's.
        /// </summary>
        private readonly ConcurrentQueue<string> lines = new();

        public TraceCapture()
        {
            Trace.Listeners.Add(this);
        }

        public IEnumerable<string> Lines => lines;

        /// <summary>
        /// Partial writes are dropped. Only whole lines count.
        /// </summary>
        public override void Write(string? message)
        {
        }

        public override void WriteLine(string? message)
        {
            lines.Enqueue(message ?? string.Empty);
        }

        /// <summary>
        /// Removes the listener from the global collection so it stops collecting once the test
        /// ends.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
