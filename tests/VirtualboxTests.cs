/*
 * Checks the agent's VirtualBox listing, backup and restore against machines laid out as folders
 * under the rig's vbox/machines directory. Each machine folder holds a name file and a snapshots
 * file. Machines are mostly created inside the Rig configure callback, so they exist before the
 * agent starts. Results are read from the master's reports and from the machine folders
 * themselves.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Through the vboxmanage stand-in (stubs/vboxmanage) that .ci/run puts at /usr/bin/vboxmanage
/// </summary>
public class VirtualboxTests
{
    /// <summary>
    /// The folder is named by the uuid. An empty snapshots text, the default, gives a machine with
    /// no snapshot; db's non-empty line gives one that backup refuses.
    /// </summary>
    private static string Machine(Rig rig, string uuid, string name, string snapshots = "")
    {
        string folder = rig.Folder("vbox", "machines", uuid);
        File.WriteAllText(Path.Combine(folder, "name"), name);
        File.WriteAllText(Path.Combine(folder, "snapshots"), snapshots);
        return folder;
    }

    private static JObject Entity(string uuid, string name)
    {
        // The uuid in braces after "Virtualbox" is the FullName the agent lists, as
        // ListsTheMachines checks.
        return new JObject { ["FullName"] = "Virtualbox{" + uuid + "}", ["Name"] = name };
    }

    [Fact]
    public void ListsTheMachines()
    {
        using Rig rig = new Rig();
        Machine(rig, "11111111-aaaa", "web");
        Assert.Contains("\"FullName\":\"Virtualbox\"", rig.Send("getbackupentities"));
        JObject machine = (JObject)Assert.Single(JArray.Parse(rig.Send("getentity", "Virtualbox")));
        Assert.Equal("Virtualbox{11111111-aaaa}", (string)machine["FullName"]);
        Assert.Equal("web", (string)machine["Name"]);
    }

    [Fact]
    public void BackupOfASnapshotCleansUpAndRefusesAMachineThatHasOne()
    {
        string web = null;
        using Rig rig = new Rig(r =>
        {
            web = Machine(r, "11111111-aaaa", "web");
            Machine(r, "22222222-bbbb", "db", "33333333-cccc before update\n");
            r.Settings["BackupEntities"] = new JArray(Entity("11111111-aaaa", "web"), Entity("22222222-bbbb", "db"));
        });
        rig.Send("backup");
        JObject report = rig.WaitForReport();
        Assert.Contains("Cannot backup a vm with a snapshot", (string)report["Error"]);
        // Only web counts as examined. db is refused for its snapshot, and that error lands in the
        // same report.
        Assert.Equal("1", (string)report["ExaminedFiles"]);
        // After web's backup, its snapshots file and its Snapshots folder must both be empty
        // again.
        Assert.Equal("", File.ReadAllText(Path.Combine(web, "snapshots")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(web, "Snapshots")));
    }

    [Fact]
    public void RestorePutsTheSnapshotFilesIntoTheTargetMachine()
    {
        string db = null;
        using Rig rig = new Rig(r =>
        {
            Machine(r, "11111111-aaaa", "web");
            db = Machine(r, "22222222-bbbb", "db");
            r.Settings["BackupEntities"] = new JArray(Entity("11111111-aaaa", "web"));
        });
        rig.Send("backup");
        rig.WaitForReport();
        string time = JArray.Parse(rig.Send("getbackupsets"))[0]["Time"].ToString();

        // Restores web's backup into db, the second entity being the target.
        rig.Send("restore", time, new JArray(Entity("11111111-aaaa", "web"), Entity("22222222-bbbb", "db")).ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("", (string)rig.WaitForReport(2)["Error"]);
        string restored = Assert.Single(Directory.GetFiles(Path.Combine(db, "Snapshots")));
        Assert.StartsWith("Snapshot SPackup-Virtualbox-web of web", File.ReadAllText(restored));
        // Report 2 is read again and must carry no Warning property.
        Assert.DoesNotContain("Warning", rig.WaitForReport(2).Properties().Select(p => p.Name));
    }
}
