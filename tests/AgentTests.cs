/*
 * Checks the agent end to end through a Rig that gives it a master, a settings file and a port.
 * The tests cover the first start registering with the master and saving settings, and a later
 * start that asks nothing. They also check that only commands signed with the master's key are
 * carried out, that the port keeps serving while one client stays silent or drops before its
 * answer, and that the update command moves the port and keeps the current settings when the
 * master cannot be reached.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

public class AgentTests
{
    [Fact]
    public void FirstStartRegistersAndSavesTheSettingsWithoutPasswords()
    {
        using Rig rig = new Rig(r => r.Settings["Password"] = "backup-secret");
        Assert.Contains("registerserver: box (a test box)", rig.MasterLog);
        Assert.Contains("<RSAKeyValue>", File.ReadAllText(Path.Combine(rig.AgentDir, "certificate.xml")));
        JObject saved = JObject.Parse(File.ReadAllText(Path.Combine(rig.AgentDir, "Settings.json")));
        // The password given to the rig is "backup-secret", but the saved Settings.json must hold
        // "xxx" in its place, so the secret is not kept on disk.
        Assert.Equal("xxx", (string)saved["Password"]);
        Assert.Equal("agent1", (string)saved["ServerName"]);
        Assert.StartsWith("<RSAKeyValue>", (string)saved["ServerKey"]);
    }

    [Fact]
    public void LaterStartAsksNothing()
    {
        using Rig rig = new Rig();
        rig.RestartAgent();
        Assert.Contains("Filesystem", rig.Send("getbackupentities"));
        Assert.DoesNotContain("Please enter", rig.AgentLog);
    }

    [Fact]
    public void OnlyCommandsSignedWithTheMastersKeyAreCarriedOut()
    {
        using Rig rig = new Rig();
        // Raw sends unsigned text, and the agent gives an empty answer to it. A signed ping also
        // answers "" (see FolderTests), so an empty reply only shows rejection for commands that
        // have a non-empty answer.
        Assert.Equal("", Rig.Raw(rig.AgentPort, "ping"));
        Assert.Contains("\"Filesystem\"", rig.Send("getbackupentities"));
        // The same command that returned the entity list when signed returns nothing when it is
        // sent bare, so the empty answer here means the command was refused.
        Assert.Equal("", Rig.Raw(rig.AgentPort, "getbackupentities"));
        // The second line is valid base64 but not a signature of the first line, so the command is
        // refused just like one with no signature.
        Assert.Equal("", Rig.Raw(rig.AgentPort, "getbackupentities\nbm90IGEgc2lnbmF0dXJl"));
        // A command signed by a master whose key lives in a different folder is refused, because
        // the agent checks against the key of the master it registered with.
        Assert.Equal("", rig.SendFrom(rig.Folder("another-master"), "getbackupentities"));
        // A correctly signed but unknown command is answered with "Invalid query: " and its name,
        // unlike an unsigned one, which gets nothing.
        Assert.Equal("Invalid query: frobnicate", rig.Send("frobnicate"));
    }

    [Fact]
    public void ThePortServesOthersWhileAClientSendsNothingOrLeavesBeforeItsAnswer()
    {
        using Rig rig = new Rig();
        using (TcpClient silent = new TcpClient("127.0.0.1", rig.AgentPort))
        {
            Task<string> ping = Task.Run(() => Rig.Raw(rig.AgentPort, "ping"));
            // The silent connection is still open at this point, so the ping has to be served by
            // the agent alongside it within 30 seconds.
            Assert.True(ping.Wait(30000), "No answer while a client sends nothing");
        }
        using (TcpClient leaving = new TcpClient("127.0.0.1", rig.AgentPort))
        {
            // Lingering with a zero timeout makes the dispose reset the connection, so the client
            // disappears right after sending "ping" and before any answer; the next Raw call
            // checks that the agent survived this.
            leaving.LingerState = new LingerOption(true, 0);
            leaving.GetStream().Write(Encoding.ASCII.GetBytes("ping"));
        }
        Assert.Equal("", Rig.Raw(rig.AgentPort, "ping"));
    }

    [Fact]
    public void UpdateMovesThePortAndKeepsTheSettingsWhenTheMasterIsGone()
    {
        using Rig rig = new Rig();
        int oldPort = rig.AgentPort;
        // The new port only reaches the agent through update. The master's getsettings reads the
        // settings file again on every request, so rewriting it is enough, and the update must go
        // to the old port.
        rig.Settings["LocalPort"] = Rig.FreePort();
        rig.WriteSettings();
        rig.SendTo(rig.MasterDir, oldPort, "update");
        rig.WaitForPing(rig.AgentPort);
        Assert.Contains("\"Filesystem\"", rig.Send("getbackupentities"));

        rig.StopMaster();
        rig.Send("update");
        // With the master stopped, update cannot fetch settings. The agent logs that it keeps its
        // current ones, still answers on the new port, and leaves that port in Settings.json.
        rig.WaitUntil(() => rig.AgentLog.Contains("No settings available. Using current."), 30, "the current settings kept");
        Assert.Equal("Invalid query: x", rig.Send("x"));
        Assert.Contains((string)rig.Settings["LocalPort"], File.ReadAllText(Path.Combine(rig.AgentDir, "Settings.json")));
    }
}
