/*
 * Runs the agent's MySQL backup and restore end to end against a real server. Each test instance
 * creates its own database with a two-row items table through the mysql client, and starts a Rig
 * whose credentials and backup entity point at that database. The tests drive commands through the
 * rig and check the reports the master receives. They also query the database directly, and
 * Dispose drops the database and any _copy a restore made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Against the MariaDB server that .ci/run starts, with its user spackup (password spackup-pw)
/// </summary>
public sealed class MySQLTests : IDisposable
{
    private const string User = "spackup", Password = "spackup-pw";
    /// <summary>
    /// Eight hex digits of a fresh GUID keep each test's database apart on a shared server. The
    /// name is spliced into SQL unquoted, so it must stay letters, digits and underscores.
    /// </summary>
    private readonly string database = "spackup_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);

    public MySQLTests()
    {
        Sql("CREATE DATABASE " + database + "; CREATE TABLE " + database + ".items (id INT PRIMARY KEY, name VARCHAR(20)); " +
            "INSERT INTO " + database + ".items VALUES (1, 'apple'), (2, 'pear');");
    }

    public void Dispose()
    {
        // IF EXISTS lets cleanup run whether or not the test reached the restore that creates the
        // _copy database.
        Sql("DROP DATABASE IF EXISTS " + database + "; DROP DATABASE IF EXISTS " + database + "_copy;");
    }

    private static string Sql(string sql)
    {
        ProcessStartInfo info = new ProcessStartInfo("/usr/bin/mysql") { RedirectStandardOutput = true };
        // -B and -N give tab-separated rows with no header, so a result reads like
        // "1\tapple\n2\tpear". Each argument is added separately, so the SQL needs no shell
        // quoting.
        foreach (string argument in new[] { "-u" + User, "-p" + Password, "-B", "-N", "-e", sql })
            info.ArgumentList.Add(argument);
        using Process mysql = Process.Start(info);
        // Output is read to the end before waiting, so a large result cannot fill the pipe and
        // stall the client.
        string output = mysql.StandardOutput.ReadToEnd();
        mysql.WaitForExit();
        // A failing statement fails the test here instead of returning empty output.
        Assert.Equal(0, mysql.ExitCode);
        return output.Trim();
    }

    private Rig Start(string password = Password)
    {
        return new Rig(r =>
        {
            JObject s = r.Settings;
            s["Credentials"] = new JArray(new JObject { ["Type"] = "MySQL", ["User"] = User, ["Password"] = password });
            // FullName is "MySQL" joined directly to the database name, the form getentity lists.
            s["BackupEntities"] = new JArray(new JObject { ["FullName"] = "MySQL" + database, ["Name"] = database });
        });
    }

    [Fact]
    public void ListsTheDatabases()
    {
        using Rig rig = Start();
        Assert.Contains("\"FullName\":\"MySQL\"", rig.Send("getbackupentities"));
        Assert.Contains("MySQL" + database, JArray.Parse(rig.Send("getentity", "MySQL")).Select(e => (string)e["FullName"]));
    }

    [Fact]
    public void BackupDumpsTheDatabaseAndReportsAWrongPassword()
    {
        using (Rig rig = Start())
        {
            rig.Send("backup");
            JObject report = rig.WaitForReport();
            Assert.Equal("", (string)report["Error"]);
            Assert.Equal("1", (string)report["ExaminedFiles"]);
            // Once the report has arrived, no SPackup-MySQL-<database> folder may be left in the
            // agent's directory.
            Assert.False(Directory.Exists(Path.Combine(rig.AgentDir, "SPackup-MySQL-" + database)));
        }
        using (Rig rig = Start("wrong"))
        {
            rig.Send("backup");
            Assert.Contains("Error creating MySQL dump", (string)rig.WaitForReport()["Error"]);
        }
    }

    [Fact]
    public void RestoreLoadsTheDumpIntoItselfAndIntoANewDatabase()
    {
        using Rig rig = Start();
        rig.Send("backup");
        rig.WaitForReport();
        string time = JArray.Parse(rig.Send("getbackupsets"))[0]["Time"].ToString();
        // Row 2 is deleted after the backup, so finding it again proves the restore loaded the
        // dump.
        Sql("DELETE FROM " + database + ".items WHERE id = 2;");

        JObject source = new JObject { ["FullName"] = "MySQL" + database, ["Name"] = database };
        // The restore list pairs the source entity with a target. An empty object as target
        // restores into the source database itself.
        rig.Send("restore", time, new JArray(source, new JObject()).ToString(Newtonsoft.Json.Formatting.None));
        // Report 1 came from the backup, so this restore's report is the second.
        Assert.Equal("", (string)rig.WaitForReport(2)["Error"]);
        Assert.Equal("1\tapple\n2\tpear", Sql("SELECT * FROM " + database + ".items ORDER BY id;"));

        JObject copy = new JObject { ["FullName"] = "MySQL" + database + "_copy", ["Name"] = database + "_copy" };
        rig.Send("restore", time, new JArray(source, copy).ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("", (string)rig.WaitForReport(3)["Error"]);
        Assert.Equal("1\tapple\n2\tpear", Sql("SELECT * FROM " + database + "_copy.items ORDER BY id;"));
    }
}
