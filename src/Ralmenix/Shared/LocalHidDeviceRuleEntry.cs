namespace Ralmenix.Shared;

/// <summary>
/// Vid and Pid are kept as text. The hub tests match a lowercase "05e0" against "VID_05E0" in a
/// device path.
/// </summary>
internal sealed record LocalHidDeviceRuleEntry(long Id, string Vid, string Pid, string DeviceKind, string ReaderMode, string DisplayName, bool IsEnabled, string CreatedAt, string UpdatedAt);

internal sealed record LocalHidDeviceExcludeRuleEntry(long Id, string Vid, string Pid, string DisplayName, string Reason, bool IsEnabled, string CreatedAt, string UpdatedAt);
