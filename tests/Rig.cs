/*
 * Builds one isolated end-to-end environment per test. A temp root holds an agent folder and a
 * master folder. The master program runs in serve mode on settings.json written from Settings, and
 * the agent runs under script so its first-start prompts can be answered through a
 * pseudo-terminal. Background threads copy both programs' output into locked StringBuilders, which
 * the waiting methods poll. Commands are sent by running the master program in send mode, and
 * results are read back from master log lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The master stand-in and the agent, each run as its own program in a folder of its own; the
/// agent's first start is answered at its prompts under a pseudo-terminal (util-linux script).
/// </summary>
public sealed class Rig : IDisposable
{
    public const string User = "admin", Password = "secret";
    /// <summary>
    /// Each rig gets its own temp folder, so agent state, settings and the backup target stay apart
    /// between tests.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("spackup-").FullName;
    public readonly JObject Settings;
    public string AgentDir => Path.Combine(Root, "agent");
    public string MasterDir => Path.Combine(Root, "master");
    /// <summary>
    /// Read from Settings on every use, so a configure callback that changes LocalPort moves both
    /// the port the agent is told and the port commands go to.
    /// </summary>
    public int AgentPort => (int)Settings["LocalPort"];
    private readonly int masterPort = FreePort();
    private Process master, agent;
    private readonly StringBuilder masterOutput = new StringBuilder(), agentOutput = new StringBuilder();

    public Rig(Action<Rig> configure = null)
    {
        Settings = new JObject
        {
            ["ServerName"] = "agent1",
            ["LocalPort"] = FreePort(),
            ["Password"] = "",
            ["BackupCron"] = "",
            ["BackupTarget"] = Folder("target"),
            ["TargetOptions"] = new JObject(),
            ["BackupEntities"] = new JArray(),
            ["Credentials"] = new JArray()
        };
        // Runs after the defaults and before settings.json is written and the programs start.
        // Whatever it changes, including folders it creates under Root, is in place when they
        // launch.
        configure?.Invoke(this);
        Directory.CreateDirectory(AgentDir);
        Directory.CreateDirectory(MasterDir);
        WriteSettings();
        master = Start(MasterDir, "dotnet", Quote("master.dll") + " serve " + masterPort + " settings.json " + User + " " + Password, masterOutput);
        // The master must be listening before the agent is given its address.
        WaitFor(masterOutput, "Master listening");

        // SPackup.dll's path has its quotes escaped twice, because the whole dotnet command is one
        // quoted argument to script -c. /dev/null receives script's typescript.
        agent = Start(AgentDir, "script", "-q -c \"dotnet " + Quote("SPackup.dll").Replace("\"", "\\\"") + "\" /dev/null", agentOutput);
        // Each answer first waits for its prompt text in the agent's output, then writes to the
        // agent's input.
        Answer("SPackup server:", "http://127.0.0.1:" + masterPort + "/\n");
        Answer("communication port:", AgentPort + "\n");
        Answer("name of the computer:", "box\n");
        Answer("comment for the computer:", "a test box\n");
        Answer("SPackup User >", User + "\n");
        Answer("SPackup Password >", Password + "\r");
        // The agent counts as up once a raw ping on its port returns an empty answer.
        WaitForPing(AgentPort);
    }

    /// <summary>
    /// Locked because reader threads append to the builder at the same time.
    /// </summary>
    public string AgentLog { get { lock (agentOutput) return agentOutput.ToString(); } }

    public string MasterLog { get { lock (masterOutput) return masterOutput.ToString(); } }

    public string Folder(params string[] names)
    {
        // Creates Root/names… and returns its full path; existing folders are left as they are.
        return Directory.CreateDirectory(Path.Combine(new[] { Root }.Concat(names).ToArray())).FullName;
    }

    public JObject Entity(string fullName, string name)
    {
        return new JObject { ["FullName"] = fullName, ["Name"] = name, ["IsDirectory"] = true };
    }

    public void WriteSettings()
    {
        // Only the master folder gets settings.json. Later changes to Settings reach the file only
        // when this is called again.
        File.WriteAllText(Path.Combine(MasterDir, "settings.json"), Settings.ToString());
    }

    /// <summary>
    /// The master stand-in sends a signed command from the folder given (another folder, another key)
    /// </summary>
    public string Send(params string[] command)
    {
        return SendFrom(MasterDir, command);
    }

    public string SendFrom(string folder, params string[] command)
    {
        return SendTo(folder, AgentPort, command);
    }

    public string SendTo(string folder, int port, params string[] command)
    {
        // Runs the master program's send mode from the given folder. No output builder is passed,
        // so stderr is not redirected and stdout is left for this method to read.
        Process send = Start(folder, "dotnet", Quote("master.dll") + " send " + port + " " + String.Join(" ", command.Select(Quote)), null);
        // Reading asynchronously before waiting keeps a long answer from blocking the child on a
        // full pipe.
        System.Threading.Tasks.Task<string> answer = send.StandardOutput.ReadToEndAsync();
        if (!send.WaitForExit(60000))
        {
            // Kills the whole process tree before failing, and puts the agent log into the
            // exception.
            send.Kill(true);
            throw new TimeoutException("No answer to " + command[0] + "\nAgent:\n" + AgentLog);
        }
        return answer.Result.Trim();
    }

    /// <summary>
    /// Waits for the count-th message of that action at the master and gives its values
    /// </summary>
    public JObject WaitForMaster(string action, int count = 1, int seconds = 60)
    {
        string prefix = action + ": ";
        string[] lines = null;
        // Splits the whole master log again on each poll and keeps the lines starting with
        // "action: ". For example, count 2 waits for a second savereport line and then parses the
        // JSON after its prefix.
        WaitUntil(() => (lines = MasterLog.Split('\n').Where(l => l.StartsWith(prefix)).ToArray()).Length >= count, seconds, action);
        return JObject.Parse(lines[count - 1].Substring(prefix.Length));
    }

    public JObject WaitForReport(int count = 1, int seconds = 60)
    {
        // The report value is itself a JSON string, so it is parsed a second time.
        return JObject.Parse((string)WaitForMaster("savereport", count, seconds)["report"]);
    }

    public void StopMaster()
    {
        master.Kill(true);
        master.WaitForExit();
    }

    /// <summary>
    /// Stops the agent and starts it again in its folder, with no terminal and nothing to read
    /// </summary>
    public void RestartAgent()
    {
        agent.Kill(true);
        agent.WaitForExit();
        // Cleared so waits after the restart cannot match text the previous agent printed.
        lock (agentOutput) agentOutput.Clear();
        agent = Start(AgentDir, "dotnet", Quote("SPackup.dll"), agentOutput);
        agent.StandardInput.Close();
        WaitForPing(AgentPort);
    }

    public void Dispose()
    {
        foreach (Process p in new[] { agent, master })
        {
            // An InvalidOperationException from either process is ignored, so the loop reaches the
            // other process and the folder is still deleted.
            try { p.Kill(true); p.WaitForExit(); } catch (InvalidOperationException) { }
        }
        Directory.Delete(Root, true);
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port. The listener is stopped at once so a
        // program can bind that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string Raw(int port, string request)
    {
        using TcpClient client = new TcpClient("127.0.0.1", port);
        byte[] bytes = Encoding.ASCII.GetBytes(request);
        client.GetStream().Write(bytes, 0, bytes.Length);
        // Reads until the other side closes the connection.
        return new StreamReader(client.GetStream()).ReadToEnd().Trim();
    }

    public void WaitForPing(int port)
    {
        WaitUntil(() =>
        {
            // A SocketException means nothing is listening yet, so polling goes on; other
            // exceptions escape.
            try { return Raw(port, "ping") == ""; }
            catch (SocketException) { return false; }
        }, 60, "the agent on port " + port);
    }

    public void WaitUntil(Func<bool> done, int seconds, string what)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end)
                throw new TimeoutException("Waited in vain for " + what + "\nAgent:\n" + AgentLog + "\nMaster:\n" + MasterLog);
            // Polls every 200 ms; on timeout the message carries both logs.
            Thread.Sleep(200);
        }
    }

    private void Answer(string prompt, string answer)
    {
        WaitFor(agentOutput, prompt);
        agent.StandardInput.Write(answer);
        agent.StandardInput.Flush();
    }

    private void WaitFor(StringBuilder output, string text)
    {
        WaitUntil(() => { lock (output) return output.ToString().Contains(text); }, 60, text);
    }

    private static string Quote(string argument)
    {
        // A .dll name resolves against the test binaries' folder, so master.dll and SPackup.dll
        // are found from any working directory.
        if (argument.EndsWith(".dll"))
            argument = Path.Combine(AppContext.BaseDirectory, argument);
        return "\"" + argument.Replace("\"", "\\\"") + "\"";
    }

    private Process Start(string folder, string program, string arguments, StringBuilder output)
    {
        ProcessStartInfo info = new ProcessStartInfo(program, arguments)
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = output != null,
            UseShellExecute = false
        };
        // VirtualBox home for every started program lies under Root, where VirtualboxTests lay out
        // vbox/machines.
        info.Environment["VBOX_USER_HOME"] = Path.Combine(Root, "vbox");
        // Away from UTC and with summer time, so that a time that is turned the wrong way shows
        info.Environment["TZ"] = "Europe/Berlin";
        Process process = Process.Start(info);
        // Without an output builder no reader thread starts, which leaves stdout to the caller.
        foreach (StreamReader reader in output == null ? new StreamReader[0] : new[] { process.StandardOutput, process.StandardError })
        {
            new Thread(() =>
            {
                char[] buffer = new char[4096];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    lock (output) output.Append(buffer, 0, read);
            }) { IsBackground = true }.Start();
        }
        return process;
    }
}
