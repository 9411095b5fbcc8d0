/*
 * Tests the agent's browsing of the filesystem, its backup, backup-set listing, load and restore
 * commands, and the cron schedule, all through a Rig. Data lays out data/a.txt and data/sub/b.txt,
 * and WithData makes that folder the only backup entity before the rig starts. Each test sends a
 * command and then waits for a report or a message at the master, passing a larger number to
 * WaitForReport for each later report in the same test.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class FolderTests
{
    /// <summary>
    /// rig.Folder("data", "sub") creates both levels and returns the inner one. GetDirectoryName
    /// then steps back to data, so the returned folder holds a.txt and the subfolder sub with
    /// b.txt.
    /// </summary>
    private static string Data(Rig rig)
    {
        string data = rig.Folder("data", "sub");
        File.WriteAllText(Path.Combine(data, "b.txt"), "deep");
        data = Path.GetDirectoryName(data);
        File.WriteAllText(Path.Combine(data, "a.txt"), "first");
        return data;
    }

    private static Rig WithData(out string data, Action<Rig> configure = null)
    {
        // The path is caught in a local from inside the configure callback and copied to the out
        // parameter afterwards, because C# does not let a lambda assign an out parameter.
        string folder = null;
        Rig rig = new Rig(r =>
        {
            folder = Data(r);
            // The entity name is "Filesystem" joined directly to the absolute path, so the path's
            // leading slash supplies the separator, as with "Filesystem/" for the root.
            r.Settings["BackupEntities"] = new JArray(r.Entity("Filesystem" + folder, "data"));
            configure?.Invoke(r);
        });
        data = folder;
        return rig;
    }

    [Fact]
    public void BrowsesTheFilesystem()
    {
        using Rig rig = new Rig();
        string data = Data(rig);
        Assert.Contains("\"FullName\":\"Filesystem\"", rig.Send("getbackupentities"));
        JArray root = JArray.Parse(rig.Send("getentity", "Filesystem"));
        Assert.Equal("Filesystem/", (string)Assert.Single(root)["FullName"]);
        File.SetLastWriteTimeUtc(Path.Combine(data, "a.txt"), new DateTime(2020, 7, 1, 12, 0, 0, DateTimeKind.Utc));
        JArray entities = JArray.Parse(rig.Send("getentity", "Filesystem" + data));
        // The time set above, 2020-07-01 12:00:00 UTC, is 1593604800 seconds after 1970-01-01 UTC,
        // so LastWriteTime is expected in Unix seconds.
        Assert.Equal(1593604800, (double)entities[1]["LastWriteTime"]);
        // The subfolder comes before a.txt, so the listing is expected to put directories ahead of
        // files.
        Assert.Equal(new[] { "Filesystem" + data + "/sub", "Filesystem" + data + "/a.txt" }, entities.Select(e => (string)e["FullName"]));
        Assert.Equal(new[] { true, false }, entities.Select(e => (bool)e["IsDirectory"]));
        rig.Send("getentity", "Filesystem" + data + "/missing");
        // Asking for a path that does not exist must leave the agent still answering a ping.
        Assert.Equal("", Rig.Raw(rig.AgentPort, "ping"));
    }

    [Fact]
    public void BackupReportsItsFiguresAndAMissingFolderAsAnError()
    {
        using Rig rig = WithData(out string data);
        rig.Send("backup");
        JObject report = rig.WaitForReport();
        Assert.Equal("", (string)report["Error"]);
        Assert.Equal("2", (string)report["ExaminedFiles"]);
        Assert.Equal("agent1", (string)report["BackupFolder"]);
        Assert.True(Directory.Exists(Path.Combine(rig.Root, "target", "agent1")));

        // The missing folder only takes effect after update, which makes the agent fetch the
        // rewritten settings. Backup then fails because the source folder does not exist, and the
        // report's Error says "not found".
        rig.Settings["BackupEntities"] = new JArray(rig.Entity("Filesystem" + data + "-missing", "missing"));
        rig.WriteSettings();
        rig.Send("update");
        rig.Send("backup");
        Assert.Contains("not found", (string)rig.WaitForReport(2)["Error"]);
        Assert.Equal("", rig.Send("ping"));
    }

    [Fact]
    public void BackupSetsShowAChangeAsIncrementalAndThePasswordAsEncrypted()
    {
        using Rig rig = WithData(out string data, r => r.Settings["Password"] = "backup-secret");
        rig.Send("backup");
        rig.WaitForReport();
        File.WriteAllText(Path.Combine(data, "a.txt"), "second version");
        rig.Send("backup");
        // Only a.txt changed and the source folders are the same, so the second set is
        // incremental.
        Assert.Equal("Incremental", (string)rig.WaitForReport(2)["BackupType"]);
        JArray sets = JArray.Parse(rig.Send("getbackupsets"));
        Assert.Equal(new[] { true, false }, sets.Select(s => (bool)s["IsFull"]));
        Assert.All(sets, s => Assert.True((bool)s["IsEncrypted"]));
    }

    [Fact]
    public void LoadBackupSendsTheFilesOfTheSetToTheMaster()
    {
        using Rig rig = WithData(out string data);
        rig.Send("backup");
        rig.WaitForReport();
        File.Delete(Path.Combine(data, "a.txt"));
        rig.Send("backup");
        rig.WaitForReport(2);
        string time = JArray.Parse(rig.Send("getbackupsets"))[0]["Time"].ToString();
        // A time before every set can't be loaded, and the agent goes on
        rig.Send("loadbackup", "0");
        rig.Send("loadbackup", time);
        // Set 0 was made before a.txt was deleted, so the loaded list still names it, given as
        // full paths under the data folder.
        JObject loaded = rig.WaitForMaster("saveloadedbackup");
        Assert.Equal(time, (string)loaded["date"]);
        Assert.Equal(new[] { data + "/a.txt", data + "/sub/b.txt" }, JArray.Parse((string)loaded["backup"]).Select(f => (string)f).OrderBy(f => f, StringComparer.Ordinal));
    }

    [Fact]
    public void RestoreBringsALostFileBackAndAFileIntoAnotherFolder()
    {
        string other = null;
        using Rig rig = WithData(out string data, r =>
        {
            other = r.Folder("other");
            File.WriteAllText(Path.Combine(other, "o.txt"), "other");
            // A file whose name starts with the lost file's name is left out of its restore
            File.WriteAllText(Path.Combine(r.Folder("data"), "a.txt.old"), "old");
            ((JArray)r.Settings["BackupEntities"]).Add(r.Entity("Filesystem" + other, "other"));
        });
        rig.Send("backup");
        rig.WaitForReport();
        string time = JArray.Parse(rig.Send("getbackupsets"))[0]["Time"].ToString();
        File.Delete(Path.Combine(data, "a.txt"));
        string elsewhere = rig.Folder("elsewhere");

        // The assertions below show the expected pairing. a.txt, followed by an empty object,
        // comes back to its own folder, and sub/b.txt, followed by the elsewhere folder, lands
        // directly in elsewhere.
        JArray entities = new JArray(
            new JObject { ["FullName"] = "Filesystem" + data + "/a.txt" }, new JObject(),
            new JObject { ["FullName"] = "Filesystem" + data + "/sub/b.txt" }, new JObject { ["FullName"] = "Filesystem" + elsewhere });
        rig.Send("restore", time, entities.ToString(Newtonsoft.Json.Formatting.None));
        JObject report = rig.WaitForReport(2);
        Assert.Equal("", (string)report["Error"]);
        Assert.Equal("first", File.ReadAllText(Path.Combine(data, "a.txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(elsewhere, "b.txt")));
        // After a restore, the agent's Restore folder must either not exist or be empty.
        string restore = Path.Combine(rig.AgentDir, "Restore");
        Assert.False(Directory.Exists(restore) && Directory.EnumerateFileSystemEntries(restore).Any());

        rig.Send("restore", "0", entities.ToString(Newtonsoft.Json.Formatting.None));
        // A time of 0 lies before the only set, so this restore has no set to use and its report
        // carries an error.
        Assert.NotEqual("", (string)rig.WaitForReport(3)["Error"]);
    }

    [Fact]
    public void TheScheduleStartsABackupByItself()
    {
        using Rig rig = WithData(out _, r => r.Settings["BackupCron"] = "* * * * *");
        // "* * * * *" fires every minute, so a wait limit of 90 leaves room for the first trigger
        // plus the backup itself; no backup command is sent.
        Assert.Equal("", (string)rig.WaitForReport(1, 90)["Error"]);
    }
}
