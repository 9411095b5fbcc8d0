/*
 * Abstract backup source that lists entities and prepares and cleans them up around backup and
 * restore, plus a public static credential lookup delegate that callers assign. Ownership is a
 * name prefix test: every BelongsTo overload reduces to the string pair version, comparing the
 * resource name with the entity's full name.
 */
using System.Collections.Generic;

public class BackupException : System.Exception {
  public BackupException(string message)
    : base(message)
  { }
}

public abstract class Backupresource
{
  public delegate List<Credential> GetCredentials_d(string type);
  /// <summary>
  /// Static and null until assigned, so invoking it before then throws NullReferenceException.
  /// </summary>
  public static GetCredentials_d GetCredentials;

  public static bool BelongsTo(Backupresource rsc, Entity e)
  {
    return BelongsTo(rsc.GetName(), e.FullName);
  }

  public static bool BelongsTo(string resource, Entity e)
  {
    return BelongsTo(resource, e.FullName);
  }

  public static bool BelongsTo(Backupresource rsc, string entity)
  {
    return BelongsTo(rsc.GetName(), entity);
  }

  public bool BelongsTo(Entity e)
  {
    return BelongsTo(GetName(), e.FullName);
  }

  public bool BelongsTo(string entity)
  {
    return BelongsTo(GetName(), entity);
  }

  /// <summary>
  /// Ordinal prefix match, e.g. resource "ab" with entity "abc" is true, while "abc" with "ab" is
  /// false at the length check, which also keeps Substring from throwing; an empty resource matches
  /// every entity.
  /// </summary>
  public static bool BelongsTo(string resource, string entity)
  {
    if (resource.Length > entity.Length) return false;
    return (resource == entity.Substring(0, resource.Length));
  }

  /// <summary>
  /// Strips the resource name off the front, e.g. name "Filesystem" and full name "Filesystem/etc"
  /// give "/etc"; non-owned entities give "".
  /// </summary>
  public string GetActualFullName(Entity e)
  {
    if (!BelongsTo(e)) return "";
    return e.FullName.Substring(GetName().Length);
  }

  public abstract bool HasResource();

  public abstract string GetName();

  public abstract List<Entity> GetEntities(string parentEntity);

  public abstract void PrepareBackupEntity(string entity, Entity e);

  public abstract void CleanupBackupEntity(string entity, Entity e);

  public abstract void PrepareRestoreEntity(string entity, Entity e);

  public abstract string CleanupRestoreEntity(string entity, Entity e, string target, Entity te);
}
