/*
 * Runs a subclass's work either on a new thread or on the caller's thread, with a shared
 * manual-reset event as the stop signal. Start clears the signal and calls ThreadProc, while Stop
 * sets it and the subclass polls it through IsStopRequested. Status and completion go out through
 * events, which run on the worker thread when started asynchronously.
 */
using System;
using System.Threading;

namespace LormeRex
{
    internal abstract class AsyncProcess
    {
        /// <summary>
        /// Manual reset: once set it stays set until the next Start, so every later check sees the
        /// stop.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private Thread _thread;

        public bool IsRunning
        {
            get { return _thread != null && _thread.IsAlive; }
        }

        public event EventHandler<StatusEventArgs> UpdateStatus;
        public event EventHandler<EventArgs> Complete;

        public void Start(bool asynchronous)
        {
            // Only one worker thread may run at a time per instance. Checked before the reset, so a
            // stop still pending for that thread is kept.
            if (asynchronous && IsRunning) throw new ThreadStateException();
            _stopEvent.Reset();
            if (asynchronous)
            {
                _thread = new Thread(ThreadProc);
                _thread.Start();
            }
            else
            {
                ThreadProc();
            }
        }

        public void Stop(bool wait = false)
        {
            // With wait, polls every 100 ms until the worker thread ends; a synchronous run never
            // counts as running, so it returns at once.
            _stopEvent.Set();
            while (wait && IsRunning) Thread.Sleep(100);
        }

        protected abstract void ThreadProc();

        protected void IsStopRequested(string message)
        {
            if (_stopEvent.WaitOne(0)) throw new Exception(message);
        }

        protected bool IsStopRequested(int millisecondsTimeout)
        {
            return _stopEvent.WaitOne(millisecondsTimeout);
        }

        protected void IssueComplete(string status)
        {
            if (Complete != null)
            {
                Complete(this, EventArgs.Empty);
                Thread.Sleep(100);
            }

            SendStatus(status);
        }

        protected void SendStatus(string status)
        {
            if (!string.IsNullOrEmpty(status))
                UpdateStatus?.Invoke(this, new StatusEventArgs {Message = status});
        }
    }
}
