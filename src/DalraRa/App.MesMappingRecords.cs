/*
 * Declares immutable records nested in App that carry MES mapping data. One record describes a
 * single mapping. Another groups a client's mappings with the selectable options for each level.
 * Two more report the outcome of a generate call and a save call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DalraRa;

public partial class App : Application
{
    /// <summary>
    /// One mapping row links a MES UUID to a client UUID and device, with a factory code and four
    /// integer indices, each paired with an alias name. Because it is a record, two snapshots with
    /// equal fields compare as equal.
    /// </summary>
    internal sealed record AppMesMappingSnapshot(
        long Id,
        string MesUuid,
        string ClientUuid,
        string Sitecode,
        string DeviceName,
        string FactoryCode,
        string FactoryCodeAliasName,
        int LocationIdx,
        string LocationIdxAliasName,
        int LineIdx,
        string LineIdxAliasName,
        int ProcessIdx,
        string ProcessIdxAliasName,
        int FacilityIdx,
        string FacilityIdxAliasName,
        bool IsPrimary,
        int SortOrder);

    /// <summary>
    /// Sitecode may be null here, unlike in the per-mapping snapshot. All lists are exposed as
    /// IReadOnlyList.
    /// </summary>
    internal sealed record AppMesMappingEditorSnapshot(
        string ClientUuid,
        string DeviceName,
        string? Sitecode,
        IReadOnlyList<AppMesMappingSnapshot> MesMappings,
        IReadOnlyList<AppEnvironmentOption> FactoryCodeOptions,
        IReadOnlyList<AppEnvironmentOption> LocationOptions,
        IReadOnlyList<AppEnvironmentOption> LineOptions,
        IReadOnlyList<AppEnvironmentOption> ProcessOptions,
        IReadOnlyList<AppEnvironmentOption> FacilityOptions,
        int ConfigVersion);

    /// <summary>
    /// MesUuid is nullable beside the success flag and message.
    /// </summary>
    internal sealed record AppMesMappingGenerateResult(
        bool IsSuccess,
        string Message,
        string? MesUuid);

    /// <summary>
    /// Carries only a success flag and a message, with no identifiers.
    /// </summary>
    internal sealed record AppMesMappingSaveResult(
        bool IsSuccess,
        string Message);

    private sealed partial record AppMesMappingLocalSaveResult(
        bool IsSuccess,
        string Message,
        long MappingId,
        string MesUuid,
        string FactoryCode,
        int LocationIdx,
        int LineIdx,
        int ProcessIdx,
        int FacilityIdx,
        bool IsPrimary,
        int ConfigVersion);
}
