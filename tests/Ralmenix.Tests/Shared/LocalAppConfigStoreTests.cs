using System.Globalization;
using Ralmenix.Shared;
using Xunit;

namespace Ralmenix.Tests.Shared;

public class LocalAppConfigStoreTests
{
    [Fact]
    public void Config_owned_config_and_device_uuid_round_trip_on_local_db()
    {
        var store = new LocalAppConfigStore();
        // A random key, because local.db is shared across tests and runs.
        var key = "test_key_" + Guid.NewGuid().ToString("N");

        store.SaveConfig(key, "value-1");
        store.SaveOwnedConfig("lordador", key, "owned-1");
        var created = store.GetOrCreateUppercaseUuid(key + "_uuid");

        // A new instance reads from local.db, so all three values must have been persisted.
        var again = new LocalAppConfigStore();
        Assert.Equal("value-1", again.TryGetConfig(key));
        Assert.Equal("owned-1", again.TryGetOwnedConfig("lordador", key));
        // The second call returns the stored UUID, not a new one.
        Assert.Equal(created, again.GetOrCreateUppercaseUuid(key + "_uuid"));
        Assert.Equal(created.ToUpperInvariant(), created);
        Assert.True(Guid.TryParseExact(created, "D", out _));
    }

    [Fact]
    public void Lower_case_braced_uuid_comes_back_upper_case_and_is_rewritten()
    {
        var store = new LocalAppConfigStore();
        var key = "test_uuid_" + Guid.NewGuid().ToString("N");
        var guid = Guid.NewGuid();
        // "B" stores the GUID braced and lower-case.
        store.SaveConfig(key, guid.ToString("B"));

        Assert.Equal(guid.ToString("D").ToUpperInvariant(), store.GetOrCreateUppercaseUuid(key));
        // Reading also rewrites the stored value, so TryGetConfig sees the upper-case D form
        // afterwards.
        Assert.Equal(guid.ToString("D").ToUpperInvariant(), store.TryGetConfig(key));
    }

    [Fact]
    public void KstTime_text_is_round_trip_form_at_plus_nine()
    {
        var text = KstTime.NowIsoString();

        var parsed = DateTimeOffset.ParseExact(text, "O", CultureInfo.InvariantCulture);
        Assert.EndsWith("+09:00", text);
        Assert.Equal(TimeSpan.FromHours(9), parsed.Offset);
        // 03:00 UTC plus nine hours is 12:00 at +09:00, in "O" form with seven fraction digits.
        var utc = new DateTime(2025, 1, 2, 3, 0, 0, DateTimeKind.Utc);
        Assert.Equal("2025-01-02T12:00:00.0000000+09:00", KstTime.FromUtc(utc).ToString("O", CultureInfo.InvariantCulture));
    }

    [Fact]
    public void User_agent_refresh_keeps_the_device_and_replaces_the_mes_ids()
    {
        var device = Guid.NewGuid().ToString("D").ToUpperInvariant();
        // The refresh keeps the device UUID and puts in the new version and MES ids.
        var refreshed = ClientUserAgentProvider.RefreshUuids(
            ClientUserAgentProvider.Build("WINDOWS", "1.0", device), "WINDOWS", "1.1", ["m1", "m2"], "120.0");

        Assert.Contains(device, refreshed);
        Assert.Contains("1.1", refreshed);
        Assert.Contains("m1", refreshed);
        Assert.Contains("m2", refreshed);
        // An empty id list and a null last argument drop the earlier MES ids but keep the device.
        var cleared = ClientUserAgentProvider.RefreshUuids(refreshed, "WINDOWS", "1.1", [], null);
        Assert.Contains(device, cleared);
        Assert.DoesNotContain("m1", cleared);
    }
}
