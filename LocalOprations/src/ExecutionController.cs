/*
 * Lets a running job be paused, resumed or stopped from outside by polling a per-job JSON state
 * file. CheckExecutionState reads that file and maps its status onto an in-memory pause gate and a
 * cancellation source. Worker code calls WaitIfPaused at safe points and checks ShouldStop or
 * Token. While paused, the file is reread every three seconds, so a later Active or Stopped status
 * releases the worker.
 */
using System.Threading;
using System;
using System.Timers;

using CommonApi;

using Timer = System.Threading.Timer;

namespace LocalOprations
{
    public class JobExecutionStateModel
    {
        public string JobId { get; set; }
        public JobExecutionStateEnum Status { get; set; }
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }

    public class ExecutionController
    {
        private readonly JsonWriter<JobExecutionStateModel> _executionStateReader;
        public CancellationToken Token => _cts.Token;
        public bool IsStopRequested => _cts.IsCancellationRequested;
        public bool IsPaused => !_pauseEvent.IsSet;

        /// <summary>
        /// Set means running and Reset means paused. It starts set, so a new controller runs until
        /// Pause is called or a Paused status is read.
        /// </summary>
        private readonly ManualResetEventSlim _pauseEvent = new ManualResetEventSlim(initialState: true);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public ExecutionController(string stateFilePath, string jobId)
        {
            _executionStateReader = new JsonWriter<JobExecutionStateModel>(PathHelper.GetExecutionStateFilePath(jobId));
        }
        public void CheckExecutionState()
        {
            var executionState = _executionStateReader.Read();
            switch (executionState.Status)
            {
                case JobExecutionStateEnum.Stopped:
                    Stop();
                    break;
                case JobExecutionStateEnum.Paused:
                    Pause();
                    break;
                case JobExecutionStateEnum.Active:
                    Resume();
                    break;
                // Any other status leaves the current pause and stop state as it is.
                default:
                    return;
            }
        }

        public void Stop()
        {
            // Cancellation is one-way: after a stop, a later Active status reopens the gate, but
            // ShouldStop stays true.
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();
                _pauseEvent.Set(); // Ensure thread isn't stuck in Wait()
            }
        }

        public void Pause()
        {
            _pauseEvent.Reset(); // Blocks future `Wait()` calls
        }

        public void Resume()
        {
            _pauseEvent.Set(); // Releases waiting threads
        }

        public void WaitIfPaused()
        {
            while (IsPaused)
            {
                // Wait for up to 3 seconds
                bool signaled = _pauseEvent.Wait(TimeSpan.FromSeconds(3));
                if (signaled)
                {
                    break;
                }
                // On timeout the file is reread. An Active status written meanwhile calls Resume,
                // so the next IsPaused check ends the loop. A Stopped status also sets the gate,
                // which ends the wait too.
                CheckExecutionState();
            }
        }

        public bool ShouldStop() => _cts.IsCancellationRequested;
    }
}
