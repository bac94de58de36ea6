/*
 * Tests storage.get, storage.cleanTemp and storage.diskCleanup: drives and folders, folder sizes
 * that are filled in on a later call, and which temp files cleaning removes.
 */
namespace Bridge.Desktop.Tests;

public class StorageTests
{
    [Fact]
    public async Task DrivesFoldersAndCleaning()
    {
        var view = await Wire.Ask("storage.get");
        Assert.NotEmpty(view.GetProperty("drives").EnumerateArray());
        // storage.get lists four folders.
        Assert.Equal(4, view.GetProperty("folders").GetArrayLength());
        // Folder sizes are measured off the request, and arrive on a later call.
        for (int i = 0; i < 50 && (await Wire.Ask("storage.get")).GetProperty("folders")[0].GetProperty("size").ValueKind == System.Text.Json.JsonValueKind.Null; i++)
            await Task.Delay(100);
        Assert.NotEqual(System.Text.Json.JsonValueKind.Null, (await Wire.Ask("storage.get")).GetProperty("folders")[0].GetProperty("size").ValueKind);

        var temp = Path.GetTempPath();
        string old = Path.Combine(temp, "old.tmp"), fresh = Path.Combine(temp, "new.tmp"), ours = Path.Combine(temp, "bridge-cache.tmp");
        foreach (var f in new[] { old, fresh, ours }) File.WriteAllText(f, "12345");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-3));
        // Both files are set 3 days old; new.tmp is left at the current time.
        File.SetLastWriteTimeUtc(ours, DateTime.UtcNow.AddDays(-3));
        var clean = await Wire.Ask("storage.cleanTemp");
        // Only old.tmp goes: count 1, freed 5 bytes, the length of "12345". bridge-cache.tmp stays
        // although it is as old.
        Assert.Equal((1, 5L), (clean.GetProperty("count").GetInt32(), clean.GetProperty("freed").GetInt64()));
        Assert.Equal([false, true, true], new[] { old, fresh, ours }.Select(File.Exists));

        // The disk-cleanup request answers with a null result.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, (await Wire.Ask("storage.diskCleanup")).ValueKind);
    }
}
