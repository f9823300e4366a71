/*
 * Immutable records describing a configured TCP client and its list of tags.
 */
namespace Ralmenix.Shared;

internal sealed record LocalTcpClientEntry(
    long Id,
    string ClientKey,
    string AppCallLabel,
    string MesUuid,
    string IpAddress,
    string Port,
    IReadOnlyList<LocalTcpClientTagEntry> Tags,
    bool ServiceAutoStart,
    bool IsEnabled,
    int SortOrder);

/// <summary>
/// Tags created without FunctionCode or DataType fall back to "3" and "word".
/// </summary>
internal sealed record LocalTcpClientTagEntry(
    string TagName,
    string Address,
    string FunctionCode = "3",
    string DataType = "word");
