/*
 * Reads a set of Modbus TCP points from one device in a single pass. It builds a de-duplicated
 * list of tag name, address, function code and data type from the entry's Tags. If none of those
 * survive, it falls back to the AddressList text. Port and unit id are checked before connecting,
 * and one socket is opened. One read request per tag is then sent in order over that stream, each
 * awaited before the next, and each reply is decoded into a string by data type. Cancellation,
 * timeouts and errors thrown inside the read loop come back as Fail results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ralmenix.Shared;

namespace DalraRa
{
    internal static class DalraRaModbusClientRuntime
    {
        /// <summary>
        /// Connect and read timeouts are not applied per call; they are summed into one overall
        /// deadline, e.g. 3 tags give 5 + 3 × 5 = 20 seconds.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Address keeps the value as configured (e.g. 40001); it is turned into a zero-based
        /// request offset only when the request is sent.
        /// </summary>
        private sealed record ModbusAutoStartReadTag(string TagName, int Address, int FunctionCode, string DataType);

        /// <summary>
        /// 자동시작에서는 View의 AddressList를 다시 저장하지 않고 저장된 서버 설정의 Tag/번지만 읽는다.
        /// </summary>
        public static async Task<ModbusAutoStartReadResult> ReadConfiguredTagsAsync(LocalModbusClientEntry setting, CancellationToken cancellationToken)
        {
            // An empty read list fails here without opening any connection.
            var readTags = BuildReadTags(setting);
            if (readTags.Count == 0)
                return ModbusAutoStartReadResult.Fail(setting.ClientKey, "읽을 Tag / 번지 목록이 없습니다.");
            if (!int.TryParse(setting.Port, out var port) || port <= 0)
                return ModbusAutoStartReadResult.Fail(setting.ClientKey, "장비 PORT가 유효하지 않습니다.");
            // SlaveId must trim to a number from 0 to 255; a null SlaveId becomes empty and fails.
            if (!byte.TryParse((setting.SlaveId ?? string.Empty).Trim(), out var unitId))
                return ModbusAutoStartReadResult.Fail(setting.ClientKey, "SlaveID가 유효하지 않습니다.");

            try
            {
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // A single linked source covers the connect and every read, so a slow early read
                // shrinks the time left for later tags.
                timeoutSource.CancelAfter(ConnectTimeout + TimeSpan.FromTicks(ReadTimeout.Ticks * readTags.Count));
                using var client = new TcpClient();
                await client.ConnectAsync(setting.IpAddress, port, timeoutSource.Token);
                using var stream = client.GetStream();

                var values = new List<ModbusAutoStartReadValue>();
                // Each request gets the next id, and ReadModbusValueAsync throws if the reply does
                // not echo it.
                ushort transactionId = 1;
                foreach (var tag in readTags)
                {
                    // For example, function 3 with address 40010 is requested as register offset
                    // 9.
                    var requestAddress = NormalizeModbusRequestAddress(tag.Address, tag.FunctionCode);
                    var value = await ReadModbusValueAsync(stream, transactionId, unitId, tag.FunctionCode, requestAddress, tag.DataType, timeoutSource.Token);
                    // The result reports the configured address, not the offset that was sent.
                    values.Add(new ModbusAutoStartReadValue(tag.TagName, tag.Address, tag.FunctionCode.ToString(), tag.DataType, value));
                    transactionId++;
                }
                return ModbusAutoStartReadResult.Success(setting.ClientKey, values);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return ModbusAutoStartReadResult.Fail(setting.ClientKey, "Modbus 자동시작 읽기가 취소되었습니다.");
            }
            catch (OperationCanceledException)
            {
                return ModbusAutoStartReadResult.Fail(setting.ClientKey, "Modbus 장비 응답 시간이 초과되었습니다.");
            }
            catch (Exception ex)
            {
                // Socket errors and the protocol checks thrown by ReadModbusValueAsync end up here
                // as the exception message.
                return ModbusAutoStartReadResult.Fail(setting.ClientKey, ex.Message);
            }
        }

        /// <summary>
        /// Tags take priority; AddressList is read only when no tag produced a usable entry.
        /// </summary>
        private static IReadOnlyList<ModbusAutoStartReadTag> BuildReadTags(LocalModbusClientEntry setting)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tags = new List<ModbusAutoStartReadTag>();

            foreach (var tag in setting.Tags ?? Array.Empty<LocalTcpClientTagEntry>())
            {
                var tagName = (tag.TagName ?? string.Empty).Trim();
                var addressText = (tag.Address ?? string.Empty).Trim();
                // A missing or out-of-range function code becomes 3, and an unknown data type
                // becomes "word".
                var functionCodeValue = NormalizeFunctionCode(tag.FunctionCode);
                var dataType = NormalizeDataType(tag.DataType);
                // Entries with an unusable address are skipped silently; an empty tag name is
                // still accepted.
                if (!TryParseReadableAddress(addressText, functionCodeValue, out var address))
                    continue;
                // The key uses the configured address, so "40001" and "0" under function 3 count
                // as different tags.
                if (!visited.Add(BuildTagKey(functionCodeValue, address)))
                    continue;
                tags.Add(new ModbusAutoStartReadTag(tagName, address, functionCodeValue, dataType));
            }

            if (tags.Count > 0)
                return tags;

            // AddressList entries may be separated by commas or whitespace and are all read as
            // function 3 "word" with no tag name.
            foreach (var addressText in (setting.AddressList ?? string.Empty).Split(new[] { ',', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!TryParseReadableAddress(addressText, 3, out var address))
                    continue;
                if (!visited.Add(BuildTagKey(3, address)))
                    continue;
                tags.Add(new ModbusAutoStartReadTag(string.Empty, address, 3, "word"));
            }

            return tags;
        }

        /// <summary>
        /// Accepts a non-negative integer whose request offset fits in 16 bits, e.g. "40001" with
        /// function 3 gives offset 0, while "70000" stays 70000 and is rejected.
        /// </summary>
        private static bool TryParseReadableAddress(string? text, int functionCode, out int address)
        {
            address = 0;
            if (!int.TryParse((text ?? string.Empty).Trim(), out var parsed) || parsed < 0)
                return false;

            var normalized = NormalizeModbusRequestAddress(parsed, functionCode);
            if (normalized < 0 || normalized > ushort.MaxValue)
                return false;

            address = parsed;
            return true;
        }

        /// <summary>
        /// Only function 3 addresses 40001–49999 and function 4 addresses 30001–39999 are shifted;
        /// any other value is sent as an offset unchanged.
        /// </summary>
        private static int NormalizeModbusRequestAddress(int address, int functionCode)
        {
            return functionCode switch
            {
                3 when address >= 40001 && address <= 49999 => address - 40001,
                4 when address >= 30001 && address <= 39999 => address - 30001,
                _ => address,
            };
        }

        /// <summary>
        /// The 12-byte request is the MBAP header (transaction id, protocol 0, length 6 for unit id
        /// plus five PDU bytes, unit id) followed by function code, start offset and quantity, all
        /// big-endian.
        /// </summary>
        private static async Task<string> ReadModbusValueAsync(NetworkStream stream, ushort transactionId, byte unitId, int functionCode, int requestAddress, string dataType, CancellationToken cancellationToken)
        {
            var quantity = GetReadQuantity(functionCode, dataType);
            var request = new byte[12];
            WriteUInt16(request, 0, transactionId);
            WriteUInt16(request, 2, 0);
            WriteUInt16(request, 4, 6);
            request[6] = unitId;
            request[7] = (byte)functionCode;
            WriteUInt16(request, 8, (ushort)requestAddress);
            WriteUInt16(request, 10, quantity);
            await stream.WriteAsync(request, cancellationToken);
            await stream.FlushAsync(cancellationToken);

            // The header's length field counts the unit id plus the PDU, so the remaining body is
            // length − 1 bytes; the response protocol and unit id are not compared.
            var header = new byte[7];
            await stream.ReadExactlyAsync(header, cancellationToken);
            var responseTransactionId = ReadUInt16(header, 0);
            var length = ReadUInt16(header, 4);
            if (responseTransactionId != transactionId)
                throw new InvalidOperationException("Modbus 응답 transaction id가 요청과 다릅니다.");
            if (length < 3)
                throw new InvalidOperationException("Modbus 응답 길이가 유효하지 않습니다.");

            var body = new byte[length - 1];
            await stream.ReadExactlyAsync(body, cancellationToken);
            // An exception reply has the high bit set on the function code and carries the
            // exception code in the next byte.
            if (body.Length >= 2 && (body[0] & 0x80) != 0)
            {
                throw new InvalidOperationException($"Modbus 예외 응답을 수신했습니다. FUNCTION={body[0]:X2}, EXCEPTION={body[1]:X2}");
            }
            if (body.Length < 3 || body[0] != functionCode)
                throw new InvalidOperationException("Modbus 응답 형식이 유효하지 않습니다.");

            // Coil and discrete reads request one bit, so only the lowest bit of the first data
            // byte is reported.
            if (functionCode is 1 or 2)
                return body[1] >= 1 && (body[2] & 0x01) != 0 ? "1" : "0";

            var byteCount = body[1];
            // The byte count must cover the requested registers, e.g. 4 bytes for a float.
            if (body.Length < 2 + byteCount || byteCount < quantity * 2)
                throw new InvalidOperationException("Modbus register 응답 길이가 유효하지 않습니다.");
            return FormatRegisterValue(body, 2, dataType);
        }

        private static ushort GetReadQuantity(int functionCode, string dataType)
        {
            if (functionCode is 1 or 2)
                return 1;
            // The 32-bit types read two consecutive registers; every other type reads one.
            return NormalizeDataType(dataType) is "dword" or "long" or "float" ? (ushort)2 : (ushort)1;
        }

        /// <summary>
        /// Values are decoded as follows: word is unsigned 16-bit, decimal is signed 16-bit, and
        /// hex is four digits. The 32-bit types take the high register first, e.g. bytes 41 20 00
        /// 00 read as float give 10. Float text uses the current culture.
        /// </summary>
        private static string FormatRegisterValue(byte[] buffer, int offset, string dataType)
        {
            var normalizedType = NormalizeDataType(dataType);
            var first = ReadUInt16(buffer, offset);
            return normalizedType switch
            {
                "decimal" => ((short)first).ToString(),
                "hex" => $"0x{first:X4}",
                "dword" => ReadUInt32(buffer, offset).ToString(),
                "long" => ((int)ReadUInt32(buffer, offset)).ToString(),
                "float" => ReadFloat(buffer, offset).ToString("G"),
                "char_string" => BuildCharString(first),
                _ => first.ToString(),
            };
        }

        /// <summary>
        /// The high byte is placed first and NUL bytes are dropped, e.g. 0x4100 gives "A".
        /// </summary>
        private static string BuildCharString(ushort value)
        {
            return new string(new[] { (char)(value >> 8), (char)(value & 0xFF) }.Where(ch => ch != '\0').ToArray());
        }

        private static int NormalizeFunctionCode(string? functionCode)
        {
            // Only 1 to 4 are accepted; anything else is read as holding registers (3).
            return int.TryParse((functionCode ?? string.Empty).Trim(), out var value) && value is >= 1 and <= 4
                ? value
                : 3;
        }

        private static string NormalizeDataType(string? dataType)
        {
            var normalized = (dataType ?? string.Empty).Trim().ToLowerInvariant();
            // Matching is case-insensitive after trimming.
            return normalized is "word" or "decimal" or "hex" or "long" or "dword" or "float" or "char_string"
                ? normalized
                : "word";
        }

        private static string BuildTagKey(int functionCode, int address)
        {
            // For example, function 3 with address 40001 gives the key "3:40001".
            return functionCode + ":" + address;
        }

        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            return ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        private static float ReadFloat(byte[] buffer, int offset)
        {
            // The four wire bytes are reversed before BitConverter reads them, which matches a
            // little-endian host.
            return BitConverter.ToSingle(new[] { buffer[offset + 3], buffer[offset + 2], buffer[offset + 1], buffer[offset] }, 0);
        }

        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            // Every MBAP and PDU field is written high byte first, as Modbus TCP requires.
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)(value & 0xFF);
        }
    }
}
