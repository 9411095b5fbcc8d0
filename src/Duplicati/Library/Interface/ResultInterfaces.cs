/*
 * Read-only result contracts returned by the backup library's operations. Each operation result
 * extends IBasicResults, which carries begin and end times, duration and lists of error, warning
 * and other messages, and adds its own data. The list results are built from small item interfaces
 * for filesets, files, remote log entries and remote volumes.
 */
using System;
using System.Collections.Generic;

namespace Duplicati.Library.Interface
{
    public interface IBasicResults
    {
        DateTime BeginTime { get; }
        DateTime EndTime { get; }
        TimeSpan Duration { get; }
        IEnumerable<string> Errors { get; }
        IEnumerable<string> Warnings { get; }
        IEnumerable<string> Messages { get; }
    }

    public interface ICreateLogDatabaseResults : IBasicResults
    {
        string TargetPath { get; }
    }

    public interface IDeleteResults : IBasicResults
    {
        IEnumerable<Tuple<long, DateTime>> DeletedSets { get; }
        ICompactResults CompactResults { get; }
        bool Dryrun { get; }
    }

    public interface IListAffectedResults : IBasicResults
    {
        /// <summary>
        /// IListAffectedResults repeats the Filesets and Files members of IListResults with the
        /// same types, but the two interfaces do not inherit from each other.
        /// </summary>
        IEnumerable<IListResultFileset> Filesets { get; }
        IEnumerable<IListResultFile> Files { get; }
        IEnumerable<IListResultRemoteLog> LogMessages { get; }
        IEnumerable<IListResultRemoteVolume> RemoteVolumes { get; }
    }

    public interface IListResultFile
    {
        string Path { get; }
        IEnumerable<long> Sizes { get; }
    }

    public interface IListResultFileset
    {
        long Version { get; }
        DateTime Time { get; }
        long FileCount { get; }
        long FileSizes { get; }
    }

    public interface IListResultRemoteLog
    {
        DateTime Timestamp { get; }
        string Message { get; }
    }

    public interface IListResultRemoteVolume
    {
        string Name { get; }
    }

    public interface IListResults : IBasicResults
    {
        IEnumerable<IListResultFileset> Filesets { get; }
        IEnumerable<IListResultFile> Files { get; }
    }

    public interface IRepairResults : IBasicResults
    {
        /// <summary>
        /// Repair results reach the recreate results only through this property, and
        /// IRecreateDatabaseResults itself is not declared here.
        /// </summary>
        IRecreateDatabaseResults RecreateDatabaseResults { get; }
    }

    public interface IRestoreControlFilesResults : IBasicResults
    {
        IEnumerable<string> Files { get; }
    }

    public interface ITestFilterResults : IBasicResults
    {
        /// <summary>
        /// Unlike every other member here, these two can be set through the interface as well as
        /// read.
        /// </summary>
        long FileSize { get; set; }
        long FileCount { get; set; }
    }
}
