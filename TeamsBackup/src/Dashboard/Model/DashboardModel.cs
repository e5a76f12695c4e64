/*
 * The generic dashboard's contract: a module names its columns and files, turns the engine's
 * progress and active records into rows, and judges the job's health.
 */
using Dashboard.Common;
using TeamsBackup.Services;

namespace Dashboard.Model
{
    public enum DashboardItemsStatus { Queued, Pending, Syncing, Success, Failed, Paused, Running, Stopped }

    public interface IDashboardModule<TFileDto, TActiveDto>
    {
        string JobTypeName { get; }
        string FilesSectionLabel { get; }
        string ActiveSectionLabel { get; }
        string NameColumnHeader { get; }
        string OwnerColumnHeader { get; }
        string SizeColumnHeader { get; }
        string CategoryColumnHeader { get; }
        string GetFileProgressPath(string jobId);
        string GetExecutionStatePath(string jobId);
        string GetActiveItemsPath(string jobId);
        string GetFileKey(TFileDto dto);
        void MapFile(TFileDto dto, DashboardRowViewModel target);
        bool IsActiveDtoValid(TActiveDto dto);
        string GetActiveKey(TActiveDto dto);
        void MapActive(TActiveDto dto, ActiveRowViewModel target);
        JobHealthStatus CheckHealth(string jobId);
        bool IsInProgress(TFileDto dto);
        void MarkFailedOnCrash(TFileDto dto);
    }
}
