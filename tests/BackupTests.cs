/*
 * Calls SPackup's static Backup, GetBackupSets, ListFiles and Restore directly on a temporary
 * folder with a passphrase. It makes a full set and then an incremental one, restores the first
 * set chosen by restore-time, and checks that a wrong passphrase ends in an error before anything
 * is restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class BackupTests
{
    [Fact]
    public void IncrementalSetsRestoreByTimeAndNeedThePassphrase()
    {
        string root = Directory.CreateTempSubdirectory("spackup-").FullName;
        string data = Path.Combine(root, "data");
        string target = Path.Combine(root, "target");
        string restored = Path.Combine(root, "restored");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "a.txt"), "first");
        Dictionary<string, string> options = new Dictionary<string, string> { ["passphrase"] = "secret" };

        Dictionary<string, string> report = SPackup.Backup(target, new List<string> { data }, options);
        Assert.Equal("", report["Error"]);
        Assert.Equal("Full", report["BackupType"]);
        File.WriteAllText(Path.Combine(data, "a.txt"), "second version");
        report = SPackup.Backup(target, new List<string> { data }, options);
        Assert.Equal("Incremental", report["BackupType"]);
        // Only a.txt exists and its content changed, so the incremental set reports exactly one
        // modified file.
        Assert.Equal("1", report["ModifiedFiles"]);

        List<MyBackup> sets = SPackup.GetBackupSets(target, options);
        Assert.Equal(new[] { true, false }, sets.Select(s => s.IsFull));
        Assert.All(sets, s => Assert.True(s.IsEncrypted));
        Assert.True(sets[1].Time > sets[0].Time);

        // The test treats the set's Time as seconds after 1970 in local time. Turning it back into
        // a date string makes restore-time equal to the first set's time, which is earlier than
        // the second set's, so the full set with "first" is the one listed and restored.
        options["restore-time"] = new DateTime(1970, 1, 1).ToLocalTime().AddSeconds(sets[0].Time).ToString("yyyy-MM-d HH:mm:ss");
        Assert.Equal(new[] { Path.Combine(data, "a.txt") }, SPackup.ListFiles(target, options));
        report = SPackup.Restore(target, new List<string> { restored }, options);
        Assert.Equal("", report["Error"]);
        Assert.Equal("first", File.ReadAllText(Path.Combine(restored, "a.txt")));

        options["passphrase"] = "wrong";
        report = SPackup.Restore(target, new List<string> { Path.Combine(root, "other") }, options);
        Assert.NotEqual("", report["Error"]);
        // The manifest is read and decrypted before any file is written, so the wrong passphrase
        // fails there and the "other" folder is never created.
        Assert.False(Directory.Exists(Path.Combine(root, "other")));
        Directory.Delete(root, true);
    }
}
