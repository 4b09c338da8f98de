/*
 * Launches one game executable at a time and tracks its session. LaunchGame starts the process and
 * a one-second DispatcherTimer, and each tick reports the elapsed time through ProcessTicked until
 * the process ends. Both the Process.Exited event and the timer can notice the exit, and
 * OnProcessExitedHandler moves both onto the UI thread so that ProcessExited is raised once per
 * session. The object must be created on the UI thread, because construction captures the
 * dispatcher of the current thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;

namespace VeldaTec.Services
{
    public sealed class GameProcessService
    {
        private Process _currentProcessRunning;
        private DispatcherTimer _sessionTimer;
        private DateTime _processStartTime;
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        public event EventHandler<DateTime> ProcessStarted;
        public event EventHandler<TimeSpan> ProcessTicked;
        public event EventHandler ProcessExited;

        public bool IsRunning => _currentProcessRunning != null && !_currentProcessRunning.HasExited;

        public bool LaunchGame(string gameFolder, string executableName, bool runAsAdmin = false)
        {
            try
            {
                // A second launch while a process is still running is refused with false instead
                // of an exception.
                if (IsRunning) return false;

                var fullPath = Path.Combine(gameFolder, executableName);
                if (!File.Exists(fullPath))
                {
                    throw new FileNotFoundException($"Application executable not found at: {fullPath}");
                }

                // UseShellExecute must be true for the "runas" verb to bring up the elevation
                // prompt.
                var psi = new ProcessStartInfo
                {
                    FileName = fullPath,
                    WorkingDirectory = gameFolder,
                    UseShellExecute = true
                };
                if (runAsAdmin)
                {
                    psi.Verb = "runas";
                }

                // Exited is raised only when EnableRaisingEvents is set.
                _currentProcessRunning = new Process { StartInfo = psi, EnableRaisingEvents = true };
                _currentProcessRunning.Exited += OnProcessExitedHandler;

                _currentProcessRunning.Start();
                _processStartTime = DateTime.Now;

                ProcessStarted?.Invoke(this, _processStartTime);
                StartSessionTimer();

                return true;
            }
            catch (Exception)
            {
                // A declined elevation prompt or any other start failure lands here. The timer and
                // process field are reset before the exception is rethrown to the caller.
                StopSessionTimer();
                _currentProcessRunning = null;
                throw;
            }
        }

        private void StartSessionTimer()
        {
            _sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _sessionTimer.Tick += (s, e) =>
            {
                if (_currentProcessRunning == null)
                {
                    StopSessionTimer();
                    return;
                }

                try
                {
                    // Refresh discards cached process information so that HasExited reflects the
                    // current state.
                    _currentProcessRunning.Refresh();

                    if (_currentProcessRunning.HasExited)
                    {
                        StopSessionTimer();
                        OnProcessExitedHandler(_currentProcessRunning, EventArgs.Empty);
                    }
                    else
                    {
                        // Measured from the start time captured in LaunchGame just after Start.
                        var elapsed = DateTime.Now - _processStartTime;
                        ProcessTicked?.Invoke(this, elapsed);
                    }
                }
                catch
                {
                    StopSessionTimer();
                    _currentProcessRunning = null;
                    ProcessExited?.Invoke(this, EventArgs.Empty);
                }
            };
            _sessionTimer.Start();
        }

        private void StopSessionTimer()
        {
            if (_sessionTimer != null)
            {
                _sessionTimer.Stop();
                _sessionTimer = null;
            }
        }

        private void OnProcessExitedHandler(object sender, EventArgs e)
        {
            // Exited is raised on a thread-pool thread; the session ends once, on the UI thread.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(new Action(() => OnProcessExitedHandler(sender, e)));
                return;
            }
            // Whichever of Exited or the timer arrives second finds the field already null, or
            // pointing to a newer process, and returns here.
            if (sender != _currentProcessRunning) return;

            StopSessionTimer();
            _currentProcessRunning.Dispose();
            _currentProcessRunning = null;
            ProcessExited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends the kill and waits up to two seconds. The end of the session is still reported
        /// through the exit handling above, and errors from Kill are ignored.
        /// </summary>
        public void TerminateCurrentProcess()
        {
            if (_currentProcessRunning != null && !_currentProcessRunning.HasExited)
            {
                try
                {
                    _currentProcessRunning.Kill();
                    _currentProcessRunning.WaitForExit(2000);
                }
                catch { }
            }
        }
    }
}
