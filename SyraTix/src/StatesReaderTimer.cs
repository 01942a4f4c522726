/*
 * Runs a caller-supplied read action repeatedly on a one-shot System.Timers.Timer: first after an
 * initial delay, then once per polling interval counted from the end of the previous run, so runs
 * never overlap. ReadCyclically builds the timer and a CancellationTokenSource. The Elapsed
 * handler runs the action and re-arms the timer through RestartPoller. Stop cancels the token,
 * sets _stopped and disposes the timer. Every check goes through _startStopMutex, but the action
 * runs outside the lock, so Stop does not wait for it and the action learns of a stop only through
 * its token.
 */
namespace SyraTix
{
    using System;
    using System.Threading;
    using System.Timers;

    using log4net;

    using Timer = System.Timers.Timer;

    public class StatesReaderTimer
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;

        private Timer _timer;
        private object _startStopMutex;
        private bool _stopped;

        private readonly TimeSpan _pollingInterval;
        private readonly TimeSpan _initialDelay;

        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// With the one-argument form the first read starts 1 ms after ReadCyclically, which is
        /// effectively at once.
        /// </summary>
        public StatesReaderTimer(TimeSpan pollingInterval)
            : this(pollingInterval, TimeSpan.FromMilliseconds(1D))
        {
        }

        public StatesReaderTimer(TimeSpan pollingInterval, TimeSpan initialDelay)
        {
            // Both values become System.Timers.Timer intervals, which must be greater than zero.
            if (pollingInterval == TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("pollingInterval", "can not be zero");
            }

            if (initialDelay == TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("initialDelay", "can not be zero");
            }

            this._pollingInterval = pollingInterval;
            this._initialDelay = initialDelay;
            this._stopped = false;
            this._startStopMutex = new object();
        }

        public void ReadCyclically(Action<CancellationToken> readStates)
        {
            lock (this._startStopMutex)
            {
                Logger.Info("Create new states reader timer");
                if (this._timer != null)
                {
                    Logger.Warn("Why is _timer not null ???");
                }

                this._timer = new Timer
                                  {
                                      AutoReset = false
                                  };
                this._timer.Disposed += (sender, args) =>
                {
                    Logger.Info("ReadCyclically timer disposed!");
                };

                // Each call gets its own token source, and the handler captures this call's token.
                // A run from a timer created before a Stop therefore still sees cancellation after
                // a later ReadCyclically has started.
                this._cancellationTokenSource = new CancellationTokenSource();
                var cancelToken = this._cancellationTokenSource.Token;
                this._timer.Elapsed += (sender, args) =>
                {
                    try
                    {

                        lock (this._startStopMutex)
                        {
                            // Returning here skips RestartPoller, so the cycle ends and this timer
                            // is not armed again.
                            if (this._stopped || cancelToken.IsCancellationRequested)
                            {
                                Logger.Info(
                                    string.Format(
                                        "{0} is stopped, immediatly leave polling function",
                                        nameof(StatesReaderTimer)));
                                return;
                            }
                        }

                        try
                        {
                            if (isDebugEnabled)
                            {
                                Logger.Debug("Start read states action");
                                readStates(cancelToken);
                                Logger.Debug("Read states action finished");
                            }
                            else
                            {
                                readStates(cancelToken);
                            }
                        }
                        catch (Exception e)
                        {
                            // Only the message is logged and the exception goes no further; the
                            // finally still re-arms, so one failed read does not end polling.
                            Logger.Error(string.Format("Something while readStates went wrong, Exception {0}", e.Message));
                        }
                        finally
                        {
                            this.RestartPoller(cancelToken);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Fatal(@"XQZ: " + e);
                        throw e;
                    }
                };

                try
                {
                    this._stopped = false;
                    // Only the first run uses the initial delay; RestartPoller switches to the
                    // polling interval. With 1 ms and 10 s, the first read starts at about 0 s and
                    // each later read starts 10 s after the previous one ends.
                    this._timer.Interval = this._initialDelay.TotalMilliseconds;
                    this._timer.Start();
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("ReadCyclically quits with exc e! Ex:{0}", e.Message));
                }
            }
        }

        private void RestartPoller(CancellationToken cancelToken)
        {
            lock (this._startStopMutex)
            {
                // The null check covers a run that finishes after Stop has disposed and cleared
                // the timer, and the token one that finishes after a restart built a new timer.
                if (this._stopped || this._timer == null || cancelToken.IsCancellationRequested)
                {
                    Logger.Info(
                        string.Format(
                            "{0} is stopped, do not restart timer",
                            nameof(StatesReaderTimer)));
                    return;
                }

                // Setting Enabled on a timer with AutoReset false arms it for exactly one more
                // Elapsed.
                this._timer.Interval = this._pollingInterval.TotalMilliseconds;
                this._timer.Enabled = true;
            }
        }

        public void Stop()
        {
            Logger.Info("Stop states reader");
            lock (this._startStopMutex)
            {
                // Cancelling first lets a read that is already running notice the stop through its
                // token. With _stopped set and _timer cleared, neither the Elapsed check nor
                // RestartPoller will start another run.
                this._cancellationTokenSource?.Cancel();
                this._stopped = true;
                this._timer?.Stop();
                this._timer?.Dispose();
                this._timer = null;
                Logger.Info("States reader stopped");
            }
        }
    }
}
