/*
 * Backs up and restores VirtualBox virtual machines by running vboxmanage. A backup refuses a VM
 * that already has snapshots. Otherwise it takes a live snapshot named after the entity and moves
 * everything in the VM's snapshot folder into a new subfolder with that same name, whose path
 * becomes FinalPath. Cleanup deletes the snapshot by that name and then deletes the subfolder. A
 * restore points FinalPath at that subfolder and moves each restored file into the target VM's
 * snapshot folder. HasResource, which looks for the program at most once a minute, gates listing
 * and both prepare steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;

public class Virtualbox : Backupresource
{
    /// <summary>
    /// Full path of vboxmanage; it stays null until SearchVboxmanage finds it.
    /// </summary>
    private string vboxmanage;
    /// <summary>
    /// Starts at the Unix epoch, so the first search always runs.
    /// </summary>
    private DateTime lastSearch;

    public Virtualbox()
    {
        vboxmanage = null;
        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        lastSearch = epoch.ToLocalTime();
    }

    public override bool HasResource()
    {
        if (String.IsNullOrEmpty(vboxmanage))
            SearchVboxmanage();

        return !String.IsNullOrEmpty(vboxmanage);
    }

   public override string GetName()
    {
        return "Virtualbox";
    }

    public override List<Entity> GetEntities(string parentEntity)
    {
        List<Entity> list = new List<Entity>();

        if (!HasResource())
            return list;

        //Get a list of all configured VMs:
        using Process p = CreateVboxmanage("list vms");
        // A line such as "Web Server" {id} gives Name Web Server, from the trimmed and unquoted
        // text before the last "{", and FullName {id}, with the braces kept; LastIndexOf keeps any
        // braces inside the name itself.
        while (!p.StandardOutput.EndOfStream)
        {
            string line = p.StandardOutput.ReadLine();
            if (String.IsNullOrEmpty(line))
                continue;

            int openBrace = line.LastIndexOf("{");
            int closeBrace = line.LastIndexOf("}");
            // Lines without both braces are logged and skipped rather than treated as VMs.
            if (openBrace == -1 || closeBrace == -1)
            {
                Log.Do(LogLevel.Info, "Computer has no virtual machines: " + line);
                continue;
            }

            string name = line.Substring(0, openBrace).Trim();
            if (name[0] == '"' && name[name.Length - 1] == '"')
                name = name.Substring(1, name.Length - 2);

            string uuid = line.Substring(openBrace, closeBrace - openBrace + 1);

            Entity e = new Entity();
            e.Name = name;
            e.FullName = uuid;
            e.IsDirectory = false;
            list.Add(e);
        }
        return list;
    }

    public override void PrepareBackupEntity(string entity, Entity e)
    {
        if (!HasResource())
            throw new BackupException("This Computer does not have the resource " + GetName());


        // The snapshot folder is looked up before anything changes, so a VM without one fails
        // before any snapshot is taken.
        string snapfolder = GetSnapshotFolder(entity);

        if (snapfolder == null)
            throw new BackupException("No snapshot folder found for vm " + entity);

        using Process p = CreateVboxmanage("snapshot " + QuoteArg(entity) + " list --machinereadable");
        while (!p.StandardOutput.EndOfStream)
        {
            string line = p.StandardOutput.ReadLine();
            if (String.IsNullOrEmpty(line))
                continue;
            // Any SnapshotUUID line means the VM already has a snapshot, and the backup stops
            // before taking its own.
            if (line.ToLower().StartsWith("snapshotuuid"))
                throw new BackupException("Cannot backup a vm with a snapshot: " + line);
        }


        // CleanupBackupEntity deletes the snapshot by a name built from e.Name in the same way, so
        // the two must match.
        string name = "SPackup-" + GetName() + "-" + e.Name;
        using Process take = CreateVboxmanage("-q snapshot " + QuoteArg(entity) + " take " + QuoteArg(name) + " --description \"Snapshot for SPackup\", --live");
        string output = "";
        while (!take.StandardOutput.EndOfStream)
        {
            output = output + take.StandardOutput.ReadLine() + "\n";
        }
        while (!take.HasExited)
                Thread.Sleep(100);
        // The exit code is read only after all output has been read and the process has exited, so
        // the error text is complete.
        if (take.ExitCode != 0)
            throw new BackupException("Error creating VM Snapshot: " + output);

        string backupFolder = Path.Combine(snapfolder, name);

        //Now move all folders created in the snapfolder during backup into another folder created in the snapfolder
        try
        {
            Directory.CreateDirectory(backupFolder);
        }
        catch (IOException x)
        {
            throw new BackupException("Can't create folder " + backupFolder + ": " + x.Message);
        }

        //Move all folders into new folder
        DirectoryInfo root = new DirectoryInfo(snapfolder);
        foreach (DirectoryInfo d in root.EnumerateDirectories())
        {
            try
            {
                // The new backup folder is listed with the others and skipped, since it cannot be
                // moved into itself.
                if (d.FullName != backupFolder)
                    Directory.Move(d.FullName, Path.Combine(backupFolder, d.Name));
            }
            catch (IOException x)
            {
                throw new BackupException("Can't move snapshot folder: " + d.FullName + " --> " + backupFolder + ": " + x.Message);
            }
        }
        //Move all config files into new folder
        foreach (FileInfo file in root.EnumerateFiles())
        {
            try
            {
                // Every file at the top of the snapshot folder is moved as well; a failed move
                // throws and leaves the items already moved inside backupFolder.
                File.Move(file.FullName, Path.Combine(backupFolder, file.Name));
            }
            catch (IOException x)
            {
                throw new BackupException("Can't move snapshot file: " + file.FullName + " --> " + backupFolder + ": " + x.Message);
            }
        }
        e["FinalPath"] = backupFolder;
    }

    /// <summary>
    /// Restores the virtual box environment back to normal and removes the snapshot files
    /// </summary>
    public override void CleanupBackupEntity(string entity, Entity e)
    {
        // Must match the snapshot name built in PrepareBackupEntity for the same e.Name.
        string name = "SPackup-" + GetName() + "-" + e.Name;

        //Delete all snapshots
        string output = "";
        using Process p = CreateVboxmanage("-q snapshot " + QuoteArg(entity) + " delete " + QuoteArg(name));
        while (!p.StandardOutput.EndOfStream)
        {
            output = output + p.StandardOutput.ReadLine() + "\n";
        }
        while (!p.HasExited)
                Thread.Sleep(100);
        // If the snapshot cannot be deleted, the method throws before removing the backup folder.
        if (p.ExitCode != 0)
            throw new BackupException("Unable to clean up VM Snapshot: " + output);


        try
        {
            Directory.Delete(e["FinalPath"], true);
        }
        catch (IOException x)
        {
            // Only IOException is wrapped; other failures of the delete pass through unchanged.
            throw new BackupException("Can't delete snapshot backup folder: " + x.Message);
        }
    }

    public override void PrepareRestoreEntity(string entity, Entity e)
    {
        if (!HasResource())
            throw new BackupException("This Computer does not have the resource " + GetName());

        // Without a snapshot folder FinalPath stays empty, and the restore leaves the vm out
        string snapfolder = GetSnapshotFolder(entity);
        // The path matches the backupFolder that PrepareBackupEntity builds for the same e.Name.
        if (snapfolder != null)
            e["FinalPath"] = Path.Combine(snapfolder, "SPackup-" + GetName() + "-" + e.Name);
    }

    /// <summary>
    /// Moves a restored file into the target vm's snapshot folder
    /// </summary>
    public override string CleanupRestoreEntity(string entity, Entity e, string target, Entity te)
    {
        // The target VM, not the source entity, decides where files go, so a backup can be
        // restored into a different VM.
        string snapfolder = GetSnapshotFolder(target);
        if (snapfolder == null)
            return "No snapshot folder found for vm " + target;

        // e["Directory"] is joined under the snapshot folder; for example, /vms/a/Snapshots with
        // sub/file gives /vms/a/Snapshots/sub/file, whose parent is created before an overwriting
        // move.
        string fname = Path.Combine(snapfolder, e["Directory"]);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fname));
            File.Move(e["RestorePath"], fname, true);
        }
        catch (IOException x)
        {
            return "Can't move restored file " + e["RestorePath"] + " --> " + fname + ": " + x.Message;
        }
        // An empty string means success; IOException failures are returned as text instead of
        // thrown.
        return "";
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
    /// Starts vboxmanage with stdout redirected and does not wait for it, so callers must read the
    /// output and dispose the Process.
    /// </summary>
    private Process CreateVboxmanage(string args)
    {
        Process p = new Process();
        p.StartInfo = new ProcessStartInfo();
        p.StartInfo.FileName = vboxmanage;
        p.StartInfo.Arguments = args;
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.CreateNoWindow = true;
        p.Start();
        return p;
    }

    private string GetSnapshotFolder(string entity)
    {
        string ret = null;
        using Process p = CreateVboxmanage("showvminfo " + QuoteArg(entity) + " --machinereadable");
        while (!p.StandardOutput.EndOfStream)
        {
            string line = p.StandardOutput.ReadLine();
            if (String.IsNullOrEmpty(line))
                continue;
            // The key is matched case-insensitively; SnapFldr="/vms/a/Snapshots" yields
            // /vms/a/Snapshots. The first match is used, and null is returned when no line
            // matches.
            if (line.ToLower().StartsWith("snapfldr"))
            {
                int ix = line.IndexOf("=");
                if (ix == -1)
                    throw new BackupException("Invalid line for snapshot folder " + line);
                ret = line.Substring(ix+1);
                if (ret[0] == '"' && ret[ret.Length - 1] == '"')
                    ret = ret.Substring(1, ret.Length - 2);
                break;
            }
        }
        return ret;
    }

    private void SearchVboxmanage()
    {
        if ((DateTime.Now - lastSearch).TotalSeconds < 60)
            return; //No more than 1 search every minute

        lastSearch = DateTime.Now;
        // Only Unix looks for the program, and only at /usr/bin/vboxmanage; on Windows nothing is
        // set, so HasResource stays false.
        switch (Environment.OSVersion.Platform)
        {
            case PlatformID.Win32NT:
                break;
            case PlatformID.Unix:
                if (new FileInfo("/usr/bin/vboxmanage").Exists)
                    vboxmanage = "/usr/bin/vboxmanage";
                break;
            default:
                Console.WriteLine("Unsupported OS for Virtualbox");
                break;
        }
    }

    /// <summary>
    /// Searches depth first, checking a folder's files before its subfolders; a file matches when
    /// its first ten characters are vboxmanage, so vboxmanage.exe matches.
    /// </summary>
    private string SearchVboxmanage(DirectoryInfo info)
    {
        foreach (FileInfo file in info.EnumerateFiles())
        {
            string n = file.Name;
            if (n.Length > 10)
                n = n.Substring(0, 10);
            if (n == "vboxmanage")
                return file.FullName;
        }
        foreach (DirectoryInfo d in info.EnumerateDirectories())
        {
            string s = SearchVboxmanage(d);
            if (!String.IsNullOrEmpty(s))
                return s;
        }
        return null;
    }

  
}
