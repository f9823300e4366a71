/*
 * Immutable positional records carry per-client settings for a serial-port feature and a Modbus
 * client, with enable, auto-start and sort-order fields.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Ralmenix.Shared;

/// <summary>
/// Port settings such as baud rate and timeouts are plain strings, so nothing here parses or
/// range-checks them.
/// </summary>
internal sealed record LocalSerialFeatureEntry(
    long Id,
    string ClientKey,
    string AppCallLabel,
    string MesUuid,
    string SerialInterface,
    string ComPort,
    string Baudrate,
    string DataBits,
    string StopBits,
    string Parity,
    string ReadTimeout,
    string WriteTimeout,
    bool ServiceAutoStart,
    bool IsEnabled,
    int SortOrder);

/// <summary>
/// Tags is exposed as IReadOnlyList, so code reading the record cannot add or remove tags.
/// </summary>
internal sealed record LocalModbusClientEntry(
    long Id,
    string ClientKey,
    string AppCallLabel,
    string MesUuid,
    string IpAddress,
    string Port,
    string SlaveId,
    string AddressList,
    IReadOnlyList<LocalTcpClientTagEntry> Tags,
    bool ServiceAutoStart,
    bool IsEnabled,
    int SortOrder);
