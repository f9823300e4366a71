using GarvaRo;
using Ralmenix.Shared;
using Xunit;

namespace Ralmenix.Tests.GarvaRo;

/// <summary>
/// GarvaRo's store on the test run's local.db, shared with the other parts' tests, so every test
/// works on its own host, key or URL. Saving a password needs DPAPI (Windows only), so the login
/// tests cover the rules that run without it.
/// </summary>
public class GarvaRoCredentialStoreTests
{
    /// <summary>
    /// The GUID keeps rows that earlier runs left in local.db from matching; the port is part of
    /// the host text.
    /// </summary>
    private static string NewHost() => $"garvaro-{Guid.NewGuid():N}.test:8080";

    [Fact]
    public void Declined_login_is_ignored_for_the_exact_user_until_removed()
    {
        var store = new CredentialStore();
        var host = NewHost();

        store.IgnoreCredential(host, "bob");

        // A second store reads from local.db, so the ignore entry must have been written there,
        // not only held by the first instance.
        var again = new CredentialStore();
        Assert.True(again.IsIgnored(host, "bob"));
        // Matching is exact: a leading space, another case or another host is not ignored.
        Assert.False(again.IsIgnored(host, " bob"));
        Assert.False(again.IsIgnored(host, "Bob"));
        Assert.False(again.IsIgnored(NewHost(), "bob"));
        again.RemoveIgnoredCredential(host, "bob");
        Assert.False(again.IsIgnored(host, "bob"));
    }

    [Fact]
    public void Bookmark_resave_changes_only_the_title_and_a_visit_moves_it_first()
    {
        var store = new CredentialStore();
        var first = $"https://{NewHost()}/first";
        var second = $"https://{NewHost()}/second";
        store.SaveGarvaRoBookmark("First", first);
        store.SaveGarvaRoBookmark("Second", second);
        // Read before the resave so its Id, SortOrder and VisitCount can be compared afterwards.
        var saved = Mine(store).Single(bookmark => bookmark.Url == first);

        store.SaveGarvaRoBookmark("First renamed", first);
        // One visit puts second ahead of first, although first was saved first.
        store.IncrementGarvaRoBookmarkVisit(Mine(store).Single(bookmark => bookmark.Url == second).Id);

        var bookmarks = Mine(store);
        var renamed = bookmarks.Single(bookmark => bookmark.Url == first);
        Assert.Equal("First renamed", renamed.Title);
        Assert.Equal((saved.Id, saved.SortOrder, saved.VisitCount), (renamed.Id, renamed.SortOrder, renamed.VisitCount));
        Assert.Equal(new[] { second, first }, bookmarks.Select(bookmark => bookmark.Url));

        store.DeleteGarvaRoBookmark(renamed.Id);
        Assert.Equal(new[] { second }, Mine(store).Select(bookmark => bookmark.Url));

        // Only this test's two URLs count, because other tests and runs leave bookmarks in the
        // shared table.
        List<GarvaRoBookmark> Mine(CredentialStore source) =>
            source.GetGarvaRoBookmarks().Where(bookmark => bookmark.Url == first || bookmark.Url == second).ToList();
    }

    [Fact]
    public void Mes_uuids_written_by_DalraRa_come_back_enabled_primary_first_upper_case()
    {
        var clientUuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        var (primary, second, third, disabled) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // A random, high id range keeps these rows from colliding with mapping ids left by other
        // runs.
        var id = Random.Shared.NextInt64(1_000_000, long.MaxValue / 2);
        // The entry whose enabled flag is false must be dropped. The primary entry comes first
        // despite its last value 9, and the rest follow that value: second (1), then third (2).
        new LocalAppConfigStore().ReplaceAppMesMappings(clientUuid, new[]
        {
            new LocalAppMesMappingEntry(id, "S1", clientUuid, third.ToString("D"), "F", 1, 0, 0, 0, false, true, 2),
            new LocalAppMesMappingEntry(id + 1, "S1", clientUuid, disabled.ToString("D"), "F", 2, 0, 0, 0, false, false, 0),
            new LocalAppMesMappingEntry(id + 2, "S1", clientUuid, second.ToString("D"), "F", 3, 0, 0, 0, false, true, 1),
            new LocalAppMesMappingEntry(id + 3, "S1", clientUuid, primary.ToString("D"), "F", 4, 0, 0, 0, true, true, 9),
        });

        var store = new CredentialStore();

        Assert.Equal(
            new[] { primary, second, third }.Select(guid => guid.ToString("D").ToUpperInvariant()),
            store.GetMesUuids("{" + clientUuid.ToLowerInvariant() + "}"));
        // A client id that is not a GUID gives an empty list, not an exception.
        Assert.Empty(store.GetMesUuids("not-a-guid"));
    }
}
