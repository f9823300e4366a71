/*
 * Wraps one laser link, either a TCP connection or a serial port, and turns its incoming bytes
 * into reply strings. The receive loop reads chunks and appends them to a bounded byte buffer
 * under a single lock. It then repeatedly dequeues complete replies: an STX…ETX frame first, then
 * bytes up to a bare ETX, then a fixed list of status tokens. Each accepted chunk and reply also
 * leaves a bounded diagnostic line that callers drain, and intermediate command responses are
 * normalized and queued separately. Writes go out as ASCII on whichever transport the session
 * holds, and Dispose closes it.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using Ralmenix.Shared;

namespace DalraRa;

/// <summary>
/// One of the two constructors is used per session, so either Stream and Client are set or
/// SerialPort is; WriteAsync and RunReceiveLoopAsync choose TCP whenever Stream is non-null.
/// </summary>
internal sealed class LaserTransportSession : IDisposable
{
    /// <summary>
    /// When the buffer grows past this many bytes, the oldest bytes are dropped. If a frame's
    /// leading STX is dropped this way, its remainder is later returned by the bare-ETX path.
    /// </summary>
    private const int PendingResponseBufferLimit = 4096;
    /// <summary>
    /// Caps both the diagnostic list and the intermediate-response list, each trimmed oldest-first.
    /// </summary>
    private const int PendingReceiveDiagnosticLimit = 64;
    /// <summary>
    /// Only this many bytes of a chunk appear in the hex and ASCII previews; longer chunks get a
    /// "..." suffix.
    /// </summary>
    private const int PendingReceiveDiagnosticBytePreviewLimit = 64;
    /// <summary>
    /// Guards all three lists; the private helpers that touch them assume the caller already holds
    /// this lock.
    /// </summary>
    private readonly object pendingResponseSyncRoot = new();
    private readonly List<byte> pendingResponseBytes = new();
    private readonly List<string> pendingReceiveDiagnostics = new();
    private readonly List<string> pendingCommandIntermediateResponses = new();
    /// <summary>
    /// Tried in array order, and the first token found anywhere wins over an earlier-positioned
    /// one. For the buffer "MS:OK STAT:OK", STAT:OK is checked first, found at index 6, and all 13
    /// bytes are removed.
    /// </summary>
    private static readonly string[] KnownPendingResponseTokens = new[]
    {
        "STAT:BUSY",
        "STAT:OK",
        "STAT:ERR",
        "MS:OK",
        "MS OK",
        "MS:ERR",
        "MS ERR",
        "DS:OK",
        "DS OK",
        "DS:ERR",
        "DS ERR",
        "MT:OK",
        "MT OK",
        "MT:ERR",
        "MT ERR",
        "FO:OK",
        "FO OK",
        "FO:ERR",
        "FO ERR"
    };

    public LaserTransportSession(
        LaserTransportRouteResolution route,
        TcpClient client,
        NetworkStream stream)
    {
        Route = route;
        Client = client;
        Stream = stream;
    }

    public LaserTransportSession(
        LaserTransportRouteResolution route,
        SerialPort serialPort)
    {
        Route = route;
        SerialPort = serialPort;
    }

    public LaserTransportRouteResolution Route { get; }

    public TcpClient? Client { get; }

    public NetworkStream? Stream { get; }

    public SerialPort? SerialPort { get; }

    public void AppendPendingResponseBytes(
        byte[] buffer,
        int count,
        string source)
    {
        // Zero or negative counts are ignored and leave no diagnostic.
        if (count <= 0)
        {
            return;
        }

        lock (pendingResponseSyncRoot)
        {
            // Copies exactly count bytes, so the receive loop can reuse its buffer for the next
            // read without altering stored data.
            byte[] newBytes = buffer
                .AsSpan(0, count)
                .ToArray();
            pendingResponseBytes.AddRange(newBytes);
            // Example: 4000 buffered plus 200 new gives 4200, so the first 104 bytes are removed.
            if (pendingResponseBytes.Count > PendingResponseBufferLimit)
            {
                pendingResponseBytes.RemoveRange(
                    0,
                    pendingResponseBytes.Count - PendingResponseBufferLimit);
            }

            // Logs only the new chunk, even if older bytes were just trimmed.
            AddPendingReceiveDiagnostic(
                $"RX_BYTES SOURCE={source}, COUNT={count}, " +
                $"HEX={FormatPendingResponseBytes(newBytes)}, " +
                $"ASCII={FormatPendingResponseAscii(newBytes)}");
        }
    }

    /// <summary>
    /// Returns a snapshot and clears the list, so each diagnostic is handed out once; when empty,
    /// the shared empty array is returned.
    /// </summary>
    public IReadOnlyList<string> DrainPendingReceiveDiagnostics()
    {
        lock (pendingResponseSyncRoot)
        {
            if (pendingReceiveDiagnostics.Count == 0)
            {
                return Array.Empty<string>();
            }

            string[] diagnostics = pendingReceiveDiagnostics.ToArray();
            pendingReceiveDiagnostics.Clear();
            return diagnostics;
        }
    }

    public void AddCommandIntermediateResponse(string responseText)
    {
        string normalizedResponse =
            NormalizeCommandIntermediateResponse(responseText);
        // Input made only of STX, ETX, dashes or whitespace is ignored.
        if (string.IsNullOrWhiteSpace(normalizedResponse))
        {
            return;
        }

        lock (pendingResponseSyncRoot)
        {
            pendingCommandIntermediateResponses.Add(normalizedResponse);
            if (pendingCommandIntermediateResponses.Count >
                PendingReceiveDiagnosticLimit)
            {
                pendingCommandIntermediateResponses.RemoveRange(
                    0,
                    pendingCommandIntermediateResponses.Count -
                    PendingReceiveDiagnosticLimit);
            }

            AddPendingReceiveDiagnostic(
                "RX_COMMAND_INTERMEDIATE TEXT=" +
                FormatPendingResponseText(normalizedResponse));
        }
    }

    /// <summary>
    /// Same snapshot-and-clear behaviour as DrainPendingReceiveDiagnostics, over the intermediate
    /// responses.
    /// </summary>
    public IReadOnlyList<string> DrainCommandIntermediateResponses()
    {
        lock (pendingResponseSyncRoot)
        {
            if (pendingCommandIntermediateResponses.Count == 0)
            {
                return Array.Empty<string>();
            }

            string[] responses = pendingCommandIntermediateResponses.ToArray();
            pendingCommandIntermediateResponses.Clear();
            return responses;
        }
    }

    /// <summary>
    /// Returns at most one reply per call; callers loop until it returns false.
    /// </summary>
    public bool TryDequeuePendingResponse(out string responseText)
    {
        lock (pendingResponseSyncRoot)
        {
            responseText = string.Empty;
            if (pendingResponseBytes.Count == 0)
            {
                return false;
            }

            int stxIndex = IndexOfPendingByte((byte)'\x02', 0);
            if (stxIndex >= 0)
            {
                // Bytes before the first STX are discarded and never reported.
                if (stxIndex > 0)
                {
                    pendingResponseBytes.RemoveRange(0, stxIndex);
                }

                // The search starts at 1 because index 0 is now the STX itself. Without a matching
                // ETX the frame is still incomplete, and nothing is returned: a token inside it
                // belongs to the frame. The partial frame stays buffered.
                int etxIndex = IndexOfPendingByte((byte)'\x03', 1);
                if (etxIndex >= 0)
                {
                    // The returned text keeps both the STX and the ETX.
                    responseText = Encoding.ASCII.GetString(
                        pendingResponseBytes.Take(etxIndex + 1).ToArray());
                    pendingResponseBytes.RemoveRange(0, etxIndex + 1);
                    AddPendingReceiveDiagnostic(
                        "RX_FRAME TEXT=" +
                        FormatPendingResponseText(responseText));
                    return true;
                }

                // While an STX waits for its ETX, the bare-ETX and token checks are not tried.
                return false;
            }

            // With no STX present, everything through the first ETX is one reply, including any
            // leading bytes.
            int etxOnlyIndex = IndexOfPendingByte((byte)'\x03', 0);
            if (etxOnlyIndex >= 0)
            {
                responseText = Encoding.ASCII.GetString(
                    pendingResponseBytes.Take(etxOnlyIndex + 1).ToArray());
                pendingResponseBytes.RemoveRange(0, etxOnlyIndex + 1);
                AddPendingReceiveDiagnostic(
                    "RX_FRAME TEXT=" + FormatPendingResponseText(responseText));
                return true;
            }

            // Reached only when the buffer holds neither STX nor ETX.
            return TryDequeueKnownPendingResponseToken(out responseText);
        }
    }

    private bool TryDequeueKnownPendingResponseToken(out string responseText)
    {
        responseText = string.Empty;
        // ASCII decoding yields one character per byte, so character indices equal byte indices
        // and can be used directly in RemoveRange.
        string pendingText = Encoding.ASCII.GetString(
            pendingResponseBytes.ToArray());

        foreach (string token in KnownPendingResponseTokens)
        {
            int tokenIndex = pendingText.IndexOf(
                token,
                StringComparison.OrdinalIgnoreCase);
            if (tokenIndex < 0)
            {
                continue;
            }

            // The returned text keeps the buffer's casing, since matching ignores case.
            responseText = pendingText.Substring(tokenIndex, token.Length);
            // Bytes before the token are discarded along with it.
            int removeCount = Math.Min(
                pendingResponseBytes.Count,
                tokenIndex + token.Length);
            pendingResponseBytes.RemoveRange(0, removeCount);
            AddPendingReceiveDiagnostic(
                "RX_TOKEN TEXT=" + FormatPendingResponseText(responseText));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Caller must hold pendingResponseSyncRoot.
    /// </summary>
    private void AddPendingReceiveDiagnostic(string diagnostic)
    {
        pendingReceiveDiagnostics.Add(diagnostic);
        if (pendingReceiveDiagnostics.Count > PendingReceiveDiagnosticLimit)
        {
            pendingReceiveDiagnostics.RemoveRange(
                0,
                pendingReceiveDiagnostics.Count -
                PendingReceiveDiagnosticLimit);
        }
    }

    private static string FormatPendingResponseBytes(byte[] bytes)
    {
        IEnumerable<byte> previewBytes = bytes.Take(
            PendingReceiveDiagnosticBytePreviewLimit);
        string hex = string.Join(
            " ",
            previewBytes.Select(value => value.ToString("X2")));
        string suffix = bytes.Length > PendingReceiveDiagnosticBytePreviewLimit
            ? "..."
            : string.Empty;
        return hex + suffix;
    }

    private static string FormatPendingResponseAscii(byte[] bytes)
    {
        char[] printable = bytes.Take(PendingReceiveDiagnosticBytePreviewLimit)
            .Select(value => value >= 0x20 && value <= 0x7E ? (char)value : '.')
            .ToArray();
        string suffix = bytes.Length > PendingReceiveDiagnosticBytePreviewLimit
            ? "..."
            : string.Empty;
        return new string(printable) + suffix;
    }

    private static string FormatPendingResponseText(string responseText)
    {
        // Makes the frame delimiters visible in diagnostic text.
        return responseText
            .Replace("\x02", "<STX>", StringComparison.Ordinal)
            .Replace("\x03", "<ETX>", StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: "\x02-- ms ok --\x03" loses STX and ETX, then is trimmed to "ms ok". It matches "MS
    /// OK" and becomes "MS:OK". Other text keeps its original case, and spaced MT or FO forms are
    /// not remapped.
    /// </summary>
    internal static string NormalizeCommandIntermediateResponse(
        string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return string.Empty;
        }

        string normalized = responseText
            .Replace("\x02", string.Empty, StringComparison.Ordinal)
            .Replace("\x03", string.Empty, StringComparison.Ordinal)
            .Trim()
            .Trim('-')
            .Trim();
        return normalized.ToUpperInvariant() switch
        {
            "MS OK" => "MS:OK",
            "MS ERR" => "MS:ERR",
            "DS OK" => "DS:OK",
            "DS ERR" => "DS:ERR",
            _ => normalized
        };
    }

    /// <summary>
    /// Linear scan; a negative start is clamped to 0, and -1 means not found.
    /// </summary>
    private int IndexOfPendingByte(byte value, int startIndex)
    {
        for (int index = Math.Max(0, startIndex);
             index < pendingResponseBytes.Count;
             index++)
        {
            if (pendingResponseBytes[index] == value)
            {
                return index;
            }
        }

        return -1;
    }

    public static async Task<LaserTransportSession> ConnectTcpAsync(
        LaserTransportRouteResolution route,
        string ip,
        int port,
        CancellationToken cancellationToken)
    {
        var client = new TcpClient();
        try
        {
            // A failure or cancellation disposes the unconnected client before rethrowing, so no
            // socket is left behind.
            await client.ConnectAsync(ip, port, cancellationToken);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        return new LaserTransportSession(route, client, client.GetStream());
    }

    /// <summary>
    /// Opens the port named by a stored serial entry. Parity is read by name ("none", "even", ...),
    /// stop bits "1", "1.5" or "2", and the read and write timeouts are in milliseconds.
    /// </summary>
    public static LaserTransportSession OpenSerial(
        LaserTransportRouteResolution route,
        LocalSerialFeatureEntry entry)
    {
        // int.Parse and Enum.Parse throw on malformed numbers or unknown parity names. Stop-bit
        // text other than "1.5" or "2" falls back to one stop bit.
        var serialPort = new SerialPort(
            entry.ComPort,
            int.Parse(entry.Baudrate),
            Enum.Parse<Parity>(entry.Parity, ignoreCase: true),
            int.Parse(entry.DataBits),
            entry.StopBits.Trim() switch
            {
                "1.5" => StopBits.OnePointFive,
                "2" => StopBits.Two,
                _ => StopBits.One
            })
        {
            ReadTimeout = int.Parse(entry.ReadTimeout),
            WriteTimeout = int.Parse(entry.WriteTimeout)
        };
        // Must succeed before WriteAsync or the receive loop can use BaseStream.
        serialPort.Open();
        return new LaserTransportSession(route, serialPort);
    }

    public async Task WriteAsync(string frameText, CancellationToken cancellationToken)
    {
        // The serial path writes through BaseStream, which needs the port to be open.
        System.IO.Stream target = Stream != null ? Stream : SerialPort!.BaseStream;
        // Characters outside ASCII are encoded as '?'.
        await target.WriteAsync(Encoding.ASCII.GetBytes(frameText), cancellationToken);
        await target.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Feeds every received chunk to the pending buffer and hands each complete reply to
    /// onResponse, until the link closes (0 bytes), fails or is cancelled. A serial read that only
    /// timed out keeps the loop going.
    /// </summary>
    public async Task RunReceiveLoopAsync(Action<string> onResponse, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[1024];
        // Tags each diagnostic with the transport it came from.
        string source = Stream != null ? "TCP" : "SERIAL";
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                int count;
                try
                {
                    // SerialPort.Read blocks, so it runs on the thread pool. The token only stops
                    // a read that has not yet started; a running read ends by data or ReadTimeout.
                    count = Stream != null
                        ? await Stream.ReadAsync(buffer, cancellationToken)
                        : await Task.Run(() => SerialPort!.Read(buffer, 0, buffer.Length), cancellationToken);
                }
                catch (TimeoutException)
                {
                    continue;
                }

                // Zero bytes from a read means the other end closed the link.
                if (count == 0)
                {
                    return;
                }

                AppendPendingResponseBytes(buffer, count, source);
                // One chunk can complete several replies, so dequeuing repeats until none is
                // complete. onResponse runs without the lock held.
                while (TryDequeuePendingResponse(out string responseText))
                {
                    onResponse(responseText);
                }
            }
        }
        catch (Exception exception) when (exception is System.IO.IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
            // The link was closed or failed; the caller treats the end of the loop as disconnected.
        }
    }

    public void Dispose()
    {
        // Null-conditional calls skip whichever transport this session does not have.
        Stream?.Dispose();
        Client?.Dispose();
        SerialPort?.Dispose();
    }
}
