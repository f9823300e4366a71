/*
 * Immutable config rows: one maps a client to MES factory and location, line, process and facility
 * indexes; the other routes calls to a transport and client key.
 */
namespace Ralmenix.Shared;

internal sealed record LocalAppMesMappingEntry(
    long Id,
    string Sitecode,
    string ClientUuid,
    string MesUuid,
    string FactoryCode,
    int LocationIdx,
    int LineIdx,
    int ProcessIdx,
    int FacilityIdx,
    bool IsPrimary,
    bool IsEnabled,
    int SortOrder);

internal sealed record LocalAppCallRouteEntry(
    long Id,
    string RouteLabel,
    string TargetTransport,
    string TargetClientKey,
    bool IsEnabled,
    int SortOrder);
