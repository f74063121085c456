using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Ixtelin.Emily.Common;
using Ixtelin.UpdateClient;

namespace Ixtelin.Emily.UI
{
    /// <summary>
    /// The updater thread: runs queued update checks one at a time and raises UpdateCheckCompleted
    /// on the thread that created the checker.
    /// </summary>
    public class UpdateChecker
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object _lock = new object();
        private readonly Queue<UpdateCheckWorkItem> _workItems = new Queue<UpdateCheckWorkItem>();
        private readonly SynchronizationContext _context;
        private readonly Thread _thread;
        private bool _paused;
        private bool _running;
        private bool _shutdown;

        public event EventHandler<UpdateCheckCompleteEventArgs> UpdateCheckCompleted;

        public UpdateChecker()
        {
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            _thread = new Thread(threadProc) { IsBackground = true, Name = "UpdateChecker" };
            _thread.Start();
        }

        public void CheckForUpdates(object userData, UpdateCategory category)
        {
            lock (_lock)
            {
                _workItems.Enqueue(new UpdateCheckWorkItem(userData, category));
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Holds queued work until Resume.
        /// </summary>
        public void Pause()
        {
            lock (_lock)
            {
                _paused = true;
            }
        }

        public void Resume()
        {
            lock (_lock)
            {
                _paused = false;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// True while a check is queued or running.
        /// </summary>
        public bool isBusy
        {
            get
            {
                lock (_lock)
                {
                    return _running || _workItems.Count > 0;
                }
            }
        }

        /// <summary>
        /// Ends the thread; queued checks are dropped.
        /// </summary>
        public void Shutdown()
        {
            lock (_lock)
            {
                _shutdown = true;
                _workItems.Clear();
                Monitor.PulseAll(_lock);
            }
            if (Thread.CurrentThread != _thread)
            {
                _thread.Join();
            }
        }

        public void PurgeInstallsNotFinished()
        {
            RzUpdate.Instance.PurgeInstallsNotFinished();
        }

        public void UnregisterAllUpdates()
        {
            RzUpdate.Instance.UnregisterAllUpdates();
        }

        private void threadProc()
        {
            while (true)
            {
                UpdateCheckWorkItem item;
                lock (_lock)
                {
                    while (!_shutdown && (_paused || _workItems.Count == 0))
                    {
                        Monitor.Wait(_lock);
                    }
                    if (_shutdown)
                        return;
                    item = _workItems.Dequeue();
                    _running = true;
                }

                UpdateCheckCompleteEventArgs args = new UpdateCheckCompleteEventArgs { category = item.category, userData = item.userData };
                try
                {
                    args.pendingUpdates = RzUpdate.Instance.CheckForUpdates();
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "UpdateChecker::check failed, category={0}", item.category);
                }

                lock (_lock)
                {
                    _running = false;
                    if (_shutdown)
                        return;
                }
                _context.Post(state => raiseCompleted(args), null);
            }
        }

        private void raiseCompleted(UpdateCheckCompleteEventArgs args)
        {
            EventHandler<UpdateCheckCompleteEventArgs> handler = UpdateCheckCompleted;
            lock (_lock)
            {
                if (_shutdown)
                    return;
            }
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
