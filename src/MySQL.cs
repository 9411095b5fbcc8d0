/*
 * Backs up and restores MySQL databases by running the mysql and mysqldump command-line clients as
 * child processes. Listing and both prepare steps first call HasResource, which looks for the two
 * programs at most once a minute. Each client run tries the stored "MySQL" credentials in turn,
 * passing the password in MYSQL_PWD, and stops at the first run that exits with code 0. A backup
 * dumps a database to dump.sql in a folder under the working directory, stores that folder in the
 * entity's FinalPath and deletes it at cleanup. A restore points FinalPath at the same file, then
 * creates the target database if it is missing and loads the dump into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.IO;

public class MySQL : Backupresource
{
    /// <summary>
    /// Full paths of the two client programs; both stay null until SearchMySQL finds them, and both
    /// are needed.
    /// </summary>
    private string mysql;
    private string mysqldump;
    /// <summary>
    /// Time of the last program search; it starts at the Unix epoch, so the first search always
    /// runs.
    /// </summary>
    private DateTime lastSearch;

    public MySQL()
    {
        mysql = null;
        mysqldump = null;
        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        lastSearch = epoch.ToLocalTime();
    }

    public override bool HasResource()
    {
        // A search runs only while a program is missing, so once both are found no further file
        // checks are made.
        if (String.IsNullOrEmpty(mysql) || String.IsNullOrEmpty(mysqldump))
            SearchMySQL();

        return !(String.IsNullOrEmpty(mysql) || String.IsNullOrEmpty(mysqldump));
    }

   public override string GetName()
    {
        return "MySQL";
    }

    /// <summary>
    /// Lists the databases found in the mysql/mariadb database server
    /// </summary>
    /// <param name="parentEntity">Not applicable to mysql</param>
    public override List<Entity> GetEntities(string parentEntity)
    {
        if (!HasResource())
            return new List<Entity>();

        // A run that fails with one credential moves on to the next, and the list from the first
        // run that exits with 0 is returned.
        foreach (Credential cred in GetCredentials("MySQL"))
        {
            List<Entity> list = new List<Entity>();

            //Get all databases from mysql
            using Process p = CreateMySQL("-B -u" + QuoteArg(cred.User) + " -e\"SHOW DATABASES;\"", cred.Password);

            // In -B batch mode, every output line after the first is one database name, which is
            // used as both Name and FullName.
            int i = 0;
            while (!p.StandardOutput.EndOfStream)
            {
                string line = p.StandardOutput.ReadLine();
                if (i++ == 0)
                    continue; //Skip header

                Entity e = new Entity();
                e.Name = line;
                e.FullName = line;
                e.IsDirectory = false;
                list.Add(e);
            }
            // All output is read before waiting for the exit, so a full pipe cannot stall the
            // child, and ExitCode is read only once HasExited is true.
            while (!p.HasExited)
                Thread.Sleep(100);

            if (p.ExitCode == 0)
                return list;
        }
        // Also reached when there are no credentials at all, or when every one of them fails.
        return new List<Entity>();
    }

    public override void PrepareBackupEntity(string entity, Entity e)
    {
        if (!HasResource())
            throw new BackupException("This Computer does not have the resource " + GetName());

        //Try to create a dump directory
        string dumpdir = Path.Combine(Directory.GetCurrentDirectory(), "SPackup-" + GetName() + "-" + e.Name);
        // For an entity named shop this gives <cwd>/SPackup-MySQL-shop/dump.sql, the same path
        // that PrepareRestoreEntity builds.
        string dumppath = Path.Combine(dumpdir, "dump.sql");
        try
        {
            Directory.CreateDirectory(dumpdir);
        }
        catch (Exception ex)
        {
            // A folder that cannot be created is only logged, and whether mysqldump manages to
            // write the file then decides success.
            Log.Do(LogLevel.Warning, "Unable to create backup dump directory: " + ex.Message);
        }
        
        string output = "";
        foreach (Credential cred in GetCredentials("MySQL"))
        {
            using Process p = CreateMySQLDump("-u" + QuoteArg(cred.User) + " " + QuoteArg(entity) + " --result-file=" + QuoteArg(dumppath), cred.Password);
            output = "";
            while (!p.StandardOutput.EndOfStream)
            {
                output += p.StandardOutput.ReadLine();
            }
            while (!p.HasExited)
                Thread.Sleep(100);

            if (p.ExitCode == 0)
            {
                // FinalPath is the dump folder, not the file, and CleanupBackupEntity deletes that
                // whole folder.
                e["FinalPath"] = dumpdir;
                return;
            }
        }
        // output holds only the stdout of the last credential tried, and it is empty when there
        // were no credentials.
        throw new BackupException("Error creating MySQL dump: " + output);
    }

    /// <summary>
    /// Removes the temporary dump folder
    /// </summary>
    public override void CleanupBackupEntity(string entity, Entity e)
    {
        // Stops a recursive delete with an empty path when PrepareBackupEntity never set
        // FinalPath.
        if (String.IsNullOrEmpty(e["FinalPath"]))
            throw new BackupException("Folder to clean up can not be empty");

        try
        {
            Directory.Delete(e["FinalPath"], true);
        }
        catch (IOException ex)
        {
            // Only IOException is wrapped here; other errors, such as missing permission, pass
            // through unchanged.
            throw new BackupException("Error deleting Mysql dump folder " + e["FinalPath"] + ": " + ex.Message);
        }
    }

    public override void PrepareRestoreEntity(string entity, Entity e)
    {
        if (!HasResource())
            throw new BackupException("This Computer does not have the resource " + GetName());

        string dumpdir = Path.Combine(Directory.GetCurrentDirectory(), "SPackup-" + GetName() + "-" + e.Name);
        string dumppath = Path.Combine(dumpdir, "dump.sql");

        // Unlike the backup step, FinalPath here is the dump file itself, not its folder.
        e["FinalPath"] = dumppath;
    }

    public override string CleanupRestoreEntity(string entity, Entity e, string target, Entity te)
    {
        // A missing dump file is reported through the returned text instead of an exception.
        if (!File.Exists(e["RestorePath"]))
            return "MySQL dump file " + e["RestorePath"] + " does not exist";

        //Check if the target database exists
        bool exists = false;
        // The check relies on GetEntities, so if no credential can list databases, exists stays
        // false and creation is attempted.
        foreach (Entity database in GetEntities(""))
        {
            if (database.Name == target)
            {
                exists = true;
                break;
            }
        }

        string output = "";
        bool success = false;

        //If not, create the datatase
        if (!exists)
        {
            output = "";
            success = false;
            foreach (Credential cred in GetCredentials("MySQL"))
            {
                using Process p1 = CreateMySQL("-u" + QuoteArg(cred.User) + " -e " + QuoteArg("CREATE DATABASE " + QuoteIdentifier(target) + ";"), cred.Password);
                output = "";
                while (!p1.StandardOutput.EndOfStream)
                {
                    output += p1.StandardOutput.ReadLine();
                }
                while (!p1.HasExited)
                    Thread.Sleep(100);

                if (p1.ExitCode == 0)
                {
                    success = true;
                    break;
                }
            }
            if (!success)
            {
                throw new BackupException("Unable to create target database: " + output);
            }
        }

        //Load backup
        output = "";
        success = false;
        // The dump is loaded with the client's source command inside the target database, and the
        // method returns the stdout of the run that succeeded.
        foreach (Credential cred in GetCredentials("MySQL"))
        {
            using Process p = CreateMySQL("-u" + QuoteArg(cred.User) + " " + QuoteArg(target) + " -e " + QuoteArg("source " + e["RestorePath"]), cred.Password);
            output = "";
            while (!p.StandardOutput.EndOfStream)
            {
                output += p.StandardOutput.ReadLine();
            }
            while (!p.HasExited)
                Thread.Sleep(100);

            if (p.ExitCode == 0)
            {
                success = true;
                break;
            }
        }
        if (!success)
        {
            throw new BackupException("Unable to restore database from dump file: " + output);
        }
        return output;
    }

    /// <summary>
    /// Quotes a value so it is passed as a single command line argument
    /// </summary>
    private static string QuoteArg(string value)
    {
        // Worked example: a"b becomes "a\"b", and null becomes "".
        return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Quotes a database name for use in an SQL statement
    /// </summary>
    private static string QuoteIdentifier(string name)
    {
        // Backticks are doubled, so my`db becomes `my``db` and the name stays one identifier.
        return "`" + (name ?? "").Replace("`", "``") + "`";
    }

    /// <summary>
    /// Both factories start the process before returning with stdout redirected, so callers must
    /// read the output and dispose the Process.
    /// </summary>
    private Process CreateMySQL(string args, string secret)
    {
        Process p = new Process();
        p.StartInfo = new ProcessStartInfo();
        p.StartInfo.FileName = mysql;
        p.StartInfo.Arguments = args;
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.CreateNoWindow = true;
        // The password goes in the environment, which other users can't read, not in the arguments
        p.StartInfo.Environment["MYSQL_PWD"] = secret;
        Log.Do(LogLevel.Debug, "Running mysql " + args);
        p.Start();
        return p;
    }

    private Process CreateMySQLDump(string args, string secret)
    {
        Process p = new Process();
        p.StartInfo = new ProcessStartInfo();
        p.StartInfo.FileName = mysqldump;
        p.StartInfo.Arguments = args;
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.CreateNoWindow = true;
        // The password goes in the environment, which other users can't read, not in the arguments
        p.StartInfo.Environment["MYSQL_PWD"] = secret;
        Log.Do(LogLevel.Debug, "Running mysqldump " + args);
        p.Start();
        return p;
    }

    private void SearchMySQL()
    {
        if ((DateTime.Now - lastSearch).TotalSeconds < 60)
            return; //No more than 1 search every minute

        lastSearch = DateTime.Now;
        // Only Unix looks for the programs, and only in /usr/bin; on Windows nothing is set, so
        // HasResource stays false there.
        switch (Environment.OSVersion.Platform)
        {
            case PlatformID.Win32NT:
                break;
            case PlatformID.Unix:
                if (new FileInfo("/usr/bin/mysql").Exists)
                    mysql = "/usr/bin/mysql";
                if (new FileInfo("/usr/bin/mysqldump").Exists)
                    mysqldump = "/usr/bin/mysqldump";
                break;
            default:
                Console.WriteLine("Unsupported OS for MySQL");
                break;
        }
    }

    /// <summary>
    /// Searches depth first, checking a folder's files before its subfolders; a file matches when
    /// its name starts with name, so "mysql" matches mysql.exe and also mysqldump.
    /// </summary>
    private string SearchFile(DirectoryInfo info, string name)
    {
        foreach (FileInfo file in info.EnumerateFiles())
        {
            string n = file.Name;
            if (n.Length > name.Length)
                n = n.Substring(0, name.Length);
            if (n == name)
                return file.FullName;
        }
        foreach (DirectoryInfo d in info.EnumerateDirectories())
        {
            string s = SearchFile(d, name);
            if (!String.IsNullOrEmpty(s))
                return s;
        }
        return null;
    }
}
