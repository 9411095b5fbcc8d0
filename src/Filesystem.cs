/*
 * Exposes the local filesystem as a backup resource. An empty parent lists only "/" on Unix and
 * nothing on other platforms; otherwise a directory's subdirectories and then its files become
 * entities whose write times are UTC epoch seconds. Both prepare steps record the path under the
 * custom field "FinalPath". Restore cleanup moves whatever sits at the entity's "RestorePath"
 * custom field onto the target and reports trouble as a returned message, with "" meaning success.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class Filesystem : Backupresource
{

  public Filesystem()
  {

  }

  public override bool HasResource()
  {
    return true;
  }

  public override string GetName()
  {
    return "Filesystem";
  }

  public override List<Entity> GetEntities(string parentEntity)
  {
    List<Entity> list = new List<Entity>();

    if(string.IsNullOrEmpty(parentEntity))
    {
      // List root directories.
      switch(Environment.OSVersion.Platform)
      {
        case PlatformID.Win32NT:
          // No-op. Currently, do not support Windows
          break;
        case PlatformID.Unix:
          DirectoryInfo dir = new DirectoryInfo("/");
          list.Add(CreateFolderEntity(dir));
          break;
        default:
          Console.WriteLine("Unsupported OS to get root folders");
          break;
      }
    } else
    {
      // List folder
      ListDirectory(parentEntity, list);
    }

    return list;
  }

  public override void PrepareBackupEntity(string entity, Entity e)
  {
    // "FinalPath" is not a fixed field, so the indexer stores it in CustomFields.
    e["FinalPath"] = entity;
  }

  public override void CleanupBackupEntity(string entity, Entity e)
  {
    // No-op.
  }

  public override void PrepareRestoreEntity(string entity, Entity e)
  {
    e["FinalPath"] = entity;
  }

  public override string CleanupRestoreEntity(string entity, Entity e, string target, Entity te)
  {
    // Already at the target, so nothing to move and the result is success.
    if (e["RestorePath"] == target) return "";
    try
    {
      if(File.Exists(e["RestorePath"]))
      {
        // An existing target file is deleted so File.Move can take its place; an existing
        // directory target receives the file under its own name, e.g. "/tmp/r/a.txt" into "/data"
        // becomes "/data/a.txt".
        if (File.Exists(target))
          File.Delete(target);
        else if(Directory.Exists(target))
          target = Path.Combine(target, Path.GetFileName(e["RestorePath"]));
        File.Move(e["RestorePath"], target);
      } else if(Directory.Exists(e["RestorePath"]))
      {
        // Directory.Move throws IOException if the target already exists, which the handler below
        // turns into a message.
        Directory.Move(e["RestorePath"], target);
      } else
      {
        return "Restore file " + e["RestorePath"] + " does not exist";
      }
    } catch(IOException ex)
    {
      // Only IOException becomes a message; other exceptions, such as UnauthorizedAccessException,
      // reach the caller.
      return "Unable to move temporary file " + e["RestorePath"] + " to target " + target + ": " + ex.Message;
    }
    return "";
  }

  private void ListDirectory(string dir, List<Entity> files)
  {
    // Enumeration errors such as a missing directory are not caught here and reach the caller.
    DirectoryInfo source = new DirectoryInfo(dir);

    // Add directories first
    foreach (DirectoryInfo directory in source.EnumerateDirectories())
    {
      files.Add(CreateFolderEntity(directory));
    }

    // Then files
    foreach (FileInfo file in source.EnumerateFiles())
    {
      files.Add(CreateFileEntity(file));
    }
  }
  
  private Entity CreateFileEntity(FileInfo file)
  {
    Entity e = new Entity();

    DateTime zeroTime = new DateTime(1970, 1, 1,0,0,0,0);
    // Both the epoch and LastWriteTimeUtc are UTC, so the difference is UTC epoch seconds, e.g.
    // 1970-01-01 00:01:00 UTC gives 60, whatever the local offset then and now.

    e.IsDirectory = (file.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
    e.FullName = file.FullName;
    // TotalSeconds keeps fractions, so sub-second write times survive as decimals.
    e.LastWriteTime = (file.LastWriteTimeUtc - zeroTime).TotalSeconds;
    e.Name = file.Name;
    return e;
  }

  private Entity CreateFolderEntity(DirectoryInfo directory)
  {
    Entity e = new Entity();

    DateTime zeroTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
    // Same UTC epoch as for files, so folder times share the scale.

    e.IsDirectory = (directory.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
    e.FullName = directory.FullName;
    e.LastWriteTime = (directory.LastWriteTimeUtc - zeroTime).TotalSeconds;
    e.Name = directory.Name;
    return e;
  }
}
