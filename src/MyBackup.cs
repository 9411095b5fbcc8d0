using System;
using Duplicati.Library.Main;

public class MyBackup
{
    /// <summary>
    /// The time this backup was started
    /// </summary>
    public double Time;

    /// <summary>
    /// True if this backup is encrypted
    /// </summary>
    public bool IsEncrypted;

    /// <summary>
    /// True = Full backup, False = Incremental backup
    /// </summary>
    public bool IsFull;

    /// <summary>
    /// The total filesize of all files contained in this backup
    /// </summary>
    public long FileSize;

    public MyBackup(ManifestEntry backup)
    {
        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        // ToLocalTime treats the Unspecified epoch as UTC, so with a local backup.Time this counts
        // seconds since midnight UTC, 1970; one minute later gives 60.
        Time = (backup.Time - epoch.ToLocalTime()).TotalSeconds; //Time in seconds since 1-1-1970
        IsEncrypted = backup.IsEncrypted;
        IsFull = backup.IsFull;
        FileSize = backup.Filesize;
    }
}
