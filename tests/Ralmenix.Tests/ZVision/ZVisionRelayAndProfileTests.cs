using Ralmenix.Shared;
using ZVision;
using Xunit;

namespace Ralmenix.Tests.ZVision;

/// <summary>These tests set the static test App, so they run one at a time.</summary>
public class ZVisionRelayAndProfileTests
{
    [Fact]
    public async Task Completed_group_reaches_the_dalrara_listener_as_a_vision_group_result()
    {
        var deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        var mesUuid = Guid.NewGuid().ToString("D");
        var store = new LocalAppConfigStore();
        store.ReplaceAppMesMappings(deviceGuid, [Mapping(deviceGuid, mesUuid, "S1", lineIdx: 0)]);
        await using var dalrara = new InterAppNamedPipeService("dalrara", deviceGuid);
        await using var zvision = new InterAppNamedPipeService("zvision", deviceGuid);
        // Continuations run off the pipe's receive thread, and TrySetResult keeps a second message
        // from throwing.
        var received = new TaskCompletionSource<InterAppMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        dalrara.MessageReceived += (_, e) => received.TrySetResult(e.Message);
        dalrara.Start();
        zvision.Start();
        App.LocalDeviceGuid = deviceGuid;
        App.InterAppPipe = zvision;
        var group = new ZVisionCompletedConveyorGroup(7, DateTimeOffset.Now, new Dictionary<int, ZVisionRoiQrResult>
        {
            [1] = ZVisionRoiQrResult.Found("A1"),
            [2] = ZVisionRoiQrResult.NotFound("Unread"),
            [3] = ZVisionRoiQrResult.Found("A3")
        });

        var dispatcher = new ZVisionGroupRelayDispatcher(store, ZVisionSettingsProfile.Default);
        Assert.True(await dispatcher.TryDispatchAsync(group));

        // The timeout makes a lost message fail the test instead of hanging it.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("zvision", message.FromAppId);
        Assert.Equal("app.vision.group.result", message.MessageType);
        var payload = message.DeserializePayload<InterAppVisionGroupResultPayload>()!;
        // Only the form of the group id is fixed: 64 uppercase hex characters.
        Assert.Matches("^[0-9A-F]{64}$", payload.GroupId);
        Assert.Equal(7, payload.GroupNumber);
        // The payload carries the MES uuid in uppercase even though the mapping holds it in
        // lowercase.
        Assert.Equal(mesUuid.ToUpperInvariant(), payload.MesUuid);
        Assert.Equal(deviceGuid, payload.SenderUuid);
        Assert.Equal("S1", payload.Target.Sitecode);
        // A mapping line index of 0 reaches the payload as null; the location index 2 comes from
        // the Mapping helper.
        Assert.Null(payload.Target.LineIdx);
        Assert.Equal(2, payload.Target.LocationIdx);
        Assert.Equal(
            [new InterAppVisionRoiResultPayload(1, "A1", "Detected"), new InterAppVisionRoiResultPayload(2, "", "Unread"), new InterAppVisionRoiResultPayload(3, "A3", "Detected")],
            payload.Results!);
    }

    [Fact]
    public async Task Mapping_without_a_sitecode_sends_nothing()
    {
        var deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        var store = new LocalAppConfigStore();
        // A sitecode of only whitespace counts as no sitecode.
        store.ReplaceAppMesMappings(deviceGuid, [Mapping(deviceGuid, Guid.NewGuid().ToString("D"), " ", lineIdx: 1)]);
        await using var dalrara = new InterAppNamedPipeService("dalrara", deviceGuid);
        await using var zvision = new InterAppNamedPipeService("zvision", deviceGuid);
        dalrara.Start();
        App.LocalDeviceGuid = deviceGuid;
        App.InterAppPipe = zvision;
        var group = new ZVisionCompletedConveyorGroup(1, DateTimeOffset.Now, new Dictionary<int, ZVisionRoiQrResult>());

        // dalrara listens, so any send would be accepted and make the dispatch true.
        Assert.False(await new ZVisionGroupRelayDispatcher(store, ZVisionSettingsProfile.Default).TryDispatchAsync(group));
    }

    [Fact]
    public void Profiles_are_limited_by_active_mes_uuids_and_take_them_in_sorted_order()
    {
        var deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        var uuids = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid().ToString("D").ToUpperInvariant()).ToArray();
        var store = new LocalAppConfigStore();
        store.SaveOwnedConfig("zvision", "profiles.list", "[]");
        App.LocalDeviceGuid = deviceGuid;
        var profileStore = new ZVisionProfileStore(store);

        // With only one enabled uuid, the default profile takes it and no named profile fits.
        store.ReplaceAppMesMappings(deviceGuid, [Mapping(deviceGuid, uuids[0], "S1", 1), Mapping(deviceGuid, uuids[1], "S1", 2) with { IsEnabled = false }]);
        Assert.False(profileStore.CanCreateProfile());
        Assert.False(profileStore.SaveProfile("line_b"));

        store.ReplaceAppMesMappings(deviceGuid, uuids.Select((uuid, index) => Mapping(deviceGuid, uuid, "S1", index + 1)).ToList());
        Assert.True(profileStore.SaveProfile("line_b"));
        Assert.True(profileStore.SaveProfile("line_a"));
        Assert.False(profileStore.CanCreateProfile());
        Assert.False(profileStore.SaveProfile("line_c"));
        // Profiles load in sorted order. Uuids go to the default profile first, then to named
        // profiles in that order, so line_b gets the third.
        Assert.Equal(["line_a", "line_b"], profileStore.LoadProfiles());
        Assert.Equal(uuids[0], profileStore.ResolveMesUuidForProfile(ZVisionSettingsProfile.Default));
        // Profile ids match without regard to case.
        Assert.Equal(uuids[2], profileStore.ResolveMesUuidForProfile(ZVisionSettingsProfile.FromProfileId("LINE_B")));

        store.SaveOwnedConfig("zvision", "profiles.list", """[" Line 2! ", "line_2", "default", "zz", "aa"]""");
        Assert.Equal(["aa", "Line_2"], profileStore.LoadProfiles());
        Assert.Equal("profiles.Line_2.camera.connection", ZVisionSettingsProfile.FromProfileId(" Line 2! ").BuildConfigKey("camera.connection"));
        // This leaves an empty profile list for the other tests.
        store.SaveOwnedConfig("zvision", "profiles.list", "[]");
    }

    private static LocalAppMesMappingEntry Mapping(string deviceGuid, string mesUuid, string sitecode, int lineIdx)
    {
        // The location index is fixed at 2 and the mapping is enabled.
        return new LocalAppMesMappingEntry(Random.Shared.NextInt64(1, long.MaxValue), sitecode, deviceGuid, mesUuid, "F1", 2, lineIdx, 0, 0, false, true, lineIdx);
    }
}
