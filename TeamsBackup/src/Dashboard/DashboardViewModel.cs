/*
 * One job's live dashboard: it polls the engine's progress, active-items and execution-state
 * files through FilePollingService and keeps one row per record, keyed by the module. When rows
 * still show in progress but the module finds the job killed or crashed, those records are marked
 * failed and written back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommonApi;
using Dashboard.Common;
using Dashboard.Model;
using Dashboard.Services;
using LocalOprations;
using TeamsBackup.Services;
using TeamsBackup.ViewModels.BaseViewModel;

namespace Dashboard
{
    /// <summary>
    /// Generic over the engine's record types: the module supplies the file paths, the row keys and
    /// the mapping into rows. The constructor starts all three pollers, so Dispose must be called
    /// to stop them.
    /// </summary>
    public class DashboardViewModel<TFileDto, TActiveDto> : ViewModelBase, IDisposable
        where TFileDto : class where TActiveDto : class
    {
        private readonly string _jobId;
        private readonly FilePollingService<GenericProgressReport<TFileDto>> _progressPoller;
        private readonly FilePollingService<List<TActiveDto>> _activePoller;
        private readonly FilePollingService<JobExecutionStateModel> _statePoller;
        private JobExecutionStateEnum _jobStatus;

        public IDashboardModule<TFileDto, TActiveDto> Module { get; }
        public string JobName { get; }
        public ObservableCollection<DashboardRowViewModel> FileRows { get; } = new ObservableCollection<DashboardRowViewModel>();
        public ObservableCollection<ActiveRowViewModel> ActiveRows { get; } = new ObservableCollection<ActiveRowViewModel>();
        public JobExecutionStateEnum JobStatus { get => _jobStatus; private set => SetProperty(ref _jobStatus, value); }

        public DashboardViewModel(IDashboardModule<TFileDto, TActiveDto> module, string jobId, string jobName)
        {
            Module = module;
            _jobId = jobId;
            JobName = jobName;
            _progressPoller = new FilePollingService<GenericProgressReport<TFileDto>>(module.GetFileProgressPath(jobId));
            _activePoller = new FilePollingService<List<TActiveDto>>(module.GetActiveItemsPath(jobId));
            _statePoller = new FilePollingService<JobExecutionStateModel>(module.GetExecutionStatePath(jobId));
            // Handlers are attached before any poller starts, so an update raised once Start has
            // run reaches them.
            _progressPoller.OnUpdate += OnProgress;
            _activePoller.OnUpdate += OnActive;
            _statePoller.OnUpdate += state => JobStatus = state.Status;
            _progressPoller.Start();
            _activePoller.Start();
            _statePoller.Start();
        }

        private void OnProgress(GenericProgressReport<TFileDto> report)
        {
            // A report with no Files list counts as empty, so Sync then removes every file row.
            var files = report.Files ?? new List<TFileDto>();
            var running = files.Where(Module.IsInProgress).ToList();
            // Health is checked only while some record is still in progress, so a finished job
            // never calls CheckHealth.
            if (running.Count > 0 && Module.CheckHealth(_jobId) is JobHealthStatus.Killed or JobHealthStatus.Crashed)
            {
                // MarkFailedOnCrash changes the same objects that report holds, so writing report
                // saves the failed state. Sync runs after this, so the rows show it in the same
                // pass.
                running.ForEach(Module.MarkFailedOnCrash);
                new JsonWriter<GenericProgressReport<TFileDto>>(Module.GetFileProgressPath(_jobId)).Write(report);
            }
            Sync(FileRows, files, Module.GetFileKey, r => r.Key, (r, k) => r.Key = k, Module.MapFile);
        }

        /// <summary>
        /// Active records that the module rejects are filtered out before Sync, so their rows are
        /// removed like unlisted ones.
        /// </summary>
        private void OnActive(List<TActiveDto> items) =>
            Sync(ActiveRows, items.Where(Module.IsActiveDtoValid).ToList(), Module.GetActiveKey,
                 r => r.WriterKey, (r, k) => r.WriterKey = k, Module.MapActive);

        /// <summary>Updates rows in place by key, adds new ones and drops those no longer listed.</summary>
        private static void Sync<TDto, TRow>(ObservableCollection<TRow> rows, List<TDto> dtos, Func<TDto, string> key,
            Func<TRow, string> rowKey, Action<TRow, string> setKey, Action<TDto, TRow> map) where TRow : new()
        {
            // Duplicate keys collapse here. Two records with key "a" map onto the one row that the
            // first record created, so the last record's values win.
            var keys = dtos.Select(key).ToHashSet();
            // The stale rows are copied to a list first, because removing from rows while
            // enumerating it would throw.
            foreach (var stale in rows.Where(r => !keys.Contains(rowKey(r))).ToList()) rows.Remove(stale);
            foreach (var dto in dtos)
            {
                // A linear search for each record, so the cost grows with rows times records.
                var row = rows.FirstOrDefault(r => rowKey(r) == key(dto));
                // The key is set before the row is added, so a later record with the same key
                // finds this row.
                if (row == null) { row = new TRow(); setKey(row, key(dto)); rows.Add(row); }
                // Existing rows are updated in place rather than replaced, so each row object
                // stays the same across polls.
                map(dto, row);
            }
        }

        public void Dispose()
        {
            // Only the pollers are stopped here; the event handlers stay attached.
            _progressPoller.Stop();
            _activePoller.Stop();
            _statePoller.Stop();
        }
    }
}
