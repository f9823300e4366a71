/*
 * Immutable records for per-sitecode field values, aliases attached to those values, and a reduced
 * option form that keeps only identifier, value, alias and sort order.
 */
namespace Ralmenix.Shared;

/// <summary>
/// Timestamps are held as unparsed strings.
/// </summary>
internal sealed record LocalSitecodeValueEntry(
    int Id,
    string Sitecode,
    string FieldName,
    string FieldValue,
    bool IsEnabled,
    string CreatedAt,
    string UpdatedAt);

internal sealed record LocalSitecodeFieldAliasEntry(
    int Id,
    string Sitecode,
    string FieldName,
    string FieldValue,
    string AliasName,
    int SortOrder,
    bool IsEnabled,
    string CreatedAt,
    string UpdatedAt);

internal sealed record LocalSitecodeOptionEntry(
    int Id,
    string FieldValue,
    string AliasName,
    int SortOrder);
