using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GarvaRo.Browser;
using Ralmenix.Shared;

namespace GarvaRo;

public partial class MainWindow
{
    /// <summary>
    /// qrScan, pdfViewer, getClientUuid and vKeyboard run here; every other method goes to DalraRa as
    /// app.bridge.call, whose app.bridge.result comes back through DispatchAgentsBridgeResultAsync.
    /// </summary>
    private async Task HandleAppBridgeCallAsync(WebViewBrowser targetBrowser, string rawMessage, string sourceTag)
    {
        string method;
        string payloadJson;
        string pdfUrl;
        // JsonElements stop being valid once the document is disposed, so everything needed later
        // is copied out to strings inside this block.
        using (var document = JsonDocument.Parse(rawMessage))
        {
            var root = document.RootElement;
            // A missing method becomes an empty string, which matches no local case and is still
            // forwarded to DalraRa.
            method = root.TryGetProperty("method", out var methodElement) ? methodElement.ToString() : string.Empty;
            var hasPayload = root.TryGetProperty("payload", out var payloadElement);
            payloadJson = hasPayload ? payloadElement.GetRawText() : string.Empty;
            // The URL comes only from an object payload with an exact "URL" key; any other payload
            // hands an empty string to the PDF popup.
            pdfUrl = hasPayload && payloadElement.ValueKind == JsonValueKind.Object && payloadElement.TryGetProperty("URL", out var urlElement)
                ? urlElement.ToString()
                : string.Empty;
        }

        // The normalized name is the one logged, matched below and forwarded, so local cases and
        // DalraRa see the same method.
        if (TryNormalizeLaserBridgeMethod(method, out var normalizedMethod))
        {
            method = normalizedMethod;
        }

        AppendLog("BRIDGE", $"[{sourceTag}] METHOD={method}, PAYLOAD={FormatBridgePayloadForLog(payloadJson)}", Brushes.LightSkyBlue);
        switch (method)
        {
            case QrScanBridgeMethodName:
                await OpenQrScanWindowAsync(targetBrowser);
                return;
            case PdfViewerBridgeMethodName:
                OpenPdfInPopupWindow(pdfUrl);
                return;
            case GetClientUuidBridgeMethodName:
                // Answered locally with the device GUID; DalraRa is not involved.
                await DispatchAppBridgeResultAsync(targetBrowser, method, true, App.LocalDeviceGuid, JsonSerializer.Serialize(new { clientUuid = App.LocalDeviceGuid }));
                return;
            case "vKeyboard":
                var keyboardResult = TryLaunchVirtualKeyboard();
                AppendOperationalLog(keyboardResult.Success ? "INFO" : "WARNING", keyboardResult.Message, keyboardResult.Success ? Brushes.LightGreen : Brushes.Goldenrod);
                return;
        }

        // Unknown methods are still forwarded; the last argument only marks whether the method is
        // in DefinedAppBridgeMethods.
        var sent = await App.TrySendToDalraRaAsync(
            InterAppMessageTypes.AppBridgeCall,
            InterAppBridgeCallPayload.Create(RalmenixAppIds.GarvaRo, sourceTag, await GetBrowserAddressAsync(targetBrowser), method, payloadJson, DefinedAppBridgeMethods.Contains(method)));
        // A failed send is only logged; no result is dispatched to the page from here.
        if (!sent)
        {
            AppendOperationalLog("WARNING", $"[{sourceTag}] DalraRa에 브리지 호출을 전달하지 못했습니다. METHOD={method}", Brushes.Goldenrod);
        }
    }

    /// <summary>
    /// The open main browsers and the live popup windows' browsers, which also carry the bridge.
    /// </summary>
    private IReadOnlyList<WebViewBrowser> GetOpenBridgeTargetBrowsers()
    {
        return GetOpenMainBrowsers()
            .Concat(popupWindows.Keys.Where(popupBrowser => !popupBrowser.IsDisposed))
            .ToArray();
    }

    /// <summary>
    /// The same value again within ScannerInputDuplicateWindowMilliseconds is dropped, so a scan
    /// read both from the keyboard and from DalraRa reaches the page once.
    /// </summary>
    internal async Task DispatchScannerInputAsync(InterAppScannerInputPayload payload)
    {
        var nowTicks = DateTime.UtcNow.Ticks;
        if (string.Equals(payload.Value, lastScannerInputValue, StringComparison.Ordinal)
            && TimeSpan.FromTicks(nowTicks - lastScannerInputTicks).TotalMilliseconds < ScannerInputDuplicateWindowMilliseconds)
        {
            return;
        }

        // The value and time are recorded before the dispatch is awaited, so a repeat arriving
        // during the await is still dropped, even if this dispatch then fails.
        lastScannerInputValue = payload.Value;
        lastScannerInputTicks = nowTicks;
        await DispatchInputToActiveBrowserAsync("스캐너", payload.Value, payload.Source, DispatchScannerInputToBrowserAsync);
    }

    internal Task DispatchNfcInputAsync(InterAppNfcInputPayload payload)
    {
        return DispatchInputToActiveBrowserAsync("NFC", payload.Value, payload.Source, DispatchNfcInputToBrowserAsync);
    }

    internal Task DispatchLaserInputAsync(InterAppLaserInputPayload payload)
    {
        return DispatchInputToActiveBrowserAsync("레이저", payload.Value, payload.Source, (targetBrowser, value) => RunPageInputFunctionAsync(targetBrowser, "inputLaser", value));
    }

    private async Task DispatchInputToActiveBrowserAsync(string inputName, string value, string source, Func<WebViewBrowser, string, Task<bool>> dispatch)
    {
        var targetBrowser = GetActiveMainBrowser();
        // A missing active main browser and a failed script give the same warning, which includes
        // the value itself.
        if (targetBrowser is null || !await dispatch(targetBrowser, value))
        {
            AppendOperationalLog("WARNING", $"{inputName} 입력을 페이지로 전달하지 못했습니다. SOURCE={source}, VALUE={value}", Brushes.Goldenrod);
        }
    }

    private static Task<bool> DispatchScannerInputToBrowserAsync(WebViewBrowser targetBrowser, string value)
    {
        return RunPageInputFunctionAsync(targetBrowser, "inputBarcode", value);
    }

    private static Task<bool> DispatchNfcInputToBrowserAsync(WebViewBrowser targetBrowser, string value)
    {
        return RunPageInputFunctionAsync(targetBrowser, "inputNfc", value);
    }

    /// <summary>
    /// Hands the value to the page function window[functionName] when the page defines it, in the
    /// way bridge results reach window.inputLaser. True only when the script ran.
    /// </summary>
    private static async Task<bool> RunPageInputFunctionAsync(WebViewBrowser targetBrowser, string functionName, string value)
    {
        if (!await WaitForJavascriptContextAsync(targetBrowser))
        {
            return false;
        }

        // The value is serialized into a quoted JavaScript string, so quotes and backslashes in it
        // cannot break the script. When the page lacks the function the script still succeeds, so
        // true does not mean the page received the value.
        var script = $"(() => {{ if (typeof window.{functionName} === 'function') {{ window.{functionName}({JsonSerializer.Serialize(value)}); }} }})();";
        return (await targetBrowser.EvaluateScriptAsync(script)).Success;
    }

    private void InitializeGlobalShortcutHandling()
    {
        // The source browser is resolved and activated before the shortcut runs, so shortcuts act
        // on the browser that received the key.
        PreviewKeyDown += (_, e) =>
        {
            var inputBrowser = ResolveBrowserKeyboardInputSource(e, null);
            ActivateMainBrowserFromKeyboardInput(inputBrowser);
            _ = HandleGlobalShortcutAsync(e, inputBrowser);
        };
    }

    /// <summary>
    /// Keys of a main browser tunnel through this window's PreviewKeyDown, which has already run the
    /// shortcuts, so only browsers in other windows run them here. Keys left over feed the
    /// keyboard-wedge scanner buffer.
    /// </summary>
    private void Browser_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var inputBrowser = ResolveBrowserKeyboardInputSource(e, sender);
        // With no resolvable browser the check falls back to this window, and the shortcut is
        // skipped because PreviewKeyDown has already handled it.
        if (!ReferenceEquals(Window.GetWindow(inputBrowser ?? (DependencyObject)this), this))
        {
            _ = HandleGlobalShortcutAsync(e, inputBrowser);
        }

        // HandleGlobalShortcutAsync is not awaited, so only what it sets before its first await
        // can mark the key handled here.
        if (e.Handled)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            CompleteKeyboardBarcodeInput();
            return;
        }

        // Only digits, letters and minus are buffered; Shift alone picks letter case, Caps Lock is
        // ignored, and other keys are dropped without ending the value.
        var character = e.Key switch
        {
            >= Key.D0 and <= Key.D9 => (char?)('0' + (e.Key - Key.D0)),
            >= Key.NumPad0 and <= Key.NumPad9 => (char)('0' + (e.Key - Key.NumPad0)),
            >= Key.A and <= Key.Z => (char)((Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 'A' : 'a') + (e.Key - Key.A)),
            Key.OemMinus or Key.Subtract => '-',
            _ => null
        };
        if (character is null)
        {
            return;
        }

        // The previous key's timestamp goes along with each character; -1 marks the first key
        // after a completed value.
        keyboardBarcodeInputBuffer.Append(character.Value, e.Timestamp, lastKeyboardBarcodeEventTimestamp);
        lastKeyboardBarcodeEventTimestamp = e.Timestamp;
        // Restarting the timer on every key means the value completes only after a pause, or on
        // Enter.
        keyboardBarcodeIdleTimer.Stop();
        keyboardBarcodeIdleTimer.Start();
    }

    private void KeyboardBarcodeIdleTimer_Tick(object? sender, EventArgs e)
    {
        CompleteKeyboardBarcodeInput();
    }

    private void CompleteKeyboardBarcodeInput()
    {
        // Stopping first keeps a pending tick from completing the same input a second time.
        keyboardBarcodeIdleTimer.Stop();
        lastKeyboardBarcodeEventTimestamp = -1;
        var value = keyboardBarcodeInputBuffer.TakeValue();
        if (value is not null)
        {
            // Keyboard scans pass through the same duplicate window as DalraRa scans.
            _ = DispatchScannerInputAsync(InterAppScannerInputPayload.Create(value, "keyboard"));
        }
    }

    private Task SendConsoleLogToAgentsAsync(InterAppConsoleLogPayload payload)
    {
        return App.TrySendToDalraRaAsync(InterAppMessageTypes.AppConsoleLog, payload);
    }
}
