/*
 * Keeps one uppercase letter, A to Z, in local app config under a fixed key for this app. Loading
 * falls back to "A" when the stored value is missing or invalid, while saving throws on invalid
 * input. TryNormalize is the shared check on both paths, so only trimmed single letters are ever
 * written.
 */
using Ralmenix.Shared;

namespace SytaVex;

internal sealed class SytaVexMachineIdentifierStore
{
    private const string ConfigKey = "laser_identifier";
    private const string DefaultValue = "A";
    private const string AppId = RalmenixAppIds.SytaVex;
    private readonly LocalAppConfigStore localConfigStore = new();

    /// <summary>
    /// Lists the 26 one-letter strings "A" through "Z", which are exactly the values TryNormalize
    /// accepts.
    /// </summary>
    public static IReadOnlyList<string> AllowedValues { get; } = Enumerable.Range('A', 26)
        .Select(value => ((char)value).ToString())
        .ToArray();

    public string LoadOrDefault()
        => TryNormalize(localConfigStore.TryGetOwnedConfig(AppId, ConfigKey), out var identifier)
            ? identifier
            : DefaultValue;

    public void Save(string identifier)
    {
        if (!TryNormalize(identifier, out var normalized))
        {
            throw new ArgumentException("마킹기 구분자는 A부터 Z 사이의 영문 대문자 한 글자여야 합니다.", nameof(identifier));
        }

        localConfigStore.SaveOwnedConfig(AppId, ConfigKey, normalized);
    }

    public static bool TryNormalize(string? value, out string identifier)
    {
        // Null becomes empty and fails the length check, and " b " trims to "b" but still fails
        // because lowercase letters are rejected.
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 1 && trimmed[0] is >= 'A' and <= 'Z')
        {
            identifier = trimmed;
            return true;
        }

        identifier = string.Empty;
        return false;
    }
}
