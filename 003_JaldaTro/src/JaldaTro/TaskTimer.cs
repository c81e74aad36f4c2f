using System;
using System.Linq;
using System.Threading;

namespace JaldaTro
{
    /// <summary>
    /// TaskTimer wraps System.Threading.Timer and catches exceptions 
    /// thrown by the TimerFunction (to prevent the Timer 
    /// from terminating before being told to do so).
    /// 
    /// Note that the .NET Timer will not fire while the Timer function
    /// is executing, so it's not absolutely necessary to explicitly 
    /// detect or manage threading in the process function.
    /// </summary>

    public class TaskTimer
    {
        /// <summary>
        /// Actual Timer object
        /// </summary>
        private Timer taskTimer;
        /// <summary>
        /// Name comes from the callback's method name and is used in log lines. With StartTimer
        /// false nothing fires until Start.
        /// </summary>
        public TaskTimer(TimerCallback TimerFunction, TimeSpan Interval, bool StartTimer=true, bool RunNow = false)
        {
            timerInterval = Interval;
            timerFunction = TimerFunction;
            taskTimer = new Timer(TimerFunctionWrapper);
            Name = timerFunction.Method.Name;
            if (StartTimer)
                Start(RunNow);
        }
        ~TaskTimer()
        {
            Stop();
        }
        /// <summary>
        /// Timer change notification to update the interval
        /// </summary>
        public TimeSpan TimerInterval
        {
            get { return timerInterval; }
            set { ChangeInterval(value); }
        }
        /// <summary>
        /// Infinite until set, so a timer started without an interval fires only when runNow is
        /// set.
        /// </summary>
        private TimeSpan timerInterval = Timeout.InfiniteTimeSpan;
        private TimerCallback timerFunction;

        /// <summary>
        /// Flag determines whether the callback timer function
        /// is currently executing
        /// </summary>
        public bool isCallbackActive { get; private set; }

        /// <summary>
        /// Flag determines whether timer has got its
        /// period set
        /// </summary>
        public bool isStarted { get; private set; }

        /// <summary>
        /// Setting to true by Stop() causes loop to break
        /// </summary>
        public bool StopRequested { get; private set; }

        // Allow re-entry in Callback function
        public bool AllowReentry { get; set; }

        /// <summary>
        /// Count is just a debug value you can look at later.
        /// This value can go into a Task or application object
        /// and you can look at it later to find out if a
        /// timer was called.
        /// </summary>
        public int TimerCount { get { return timerCount; } internal set { timerCount = value; } }
        private int timerCount;

        // Number of time callback invoked
        public int CallbackCount { get { return callbackCount; } internal set { callbackCount = value; } }
        private int callbackCount;

        // Number of time callback skipped due to reentrancy
        public int ReentryDeniedCount { get { return reentryDeniedCount; } internal set { reentryDeniedCount = value; } }
        private int reentryDeniedCount;

        // Number of callbacks running now, more than one only with AllowReentry
        private int activeCallbacks;

        // Time of last callback invokation
        public DateTime LastCallback { get; private set; }


        /// <summary>
        /// Passed as the state argument to every callback.
        /// </summary>
        public object Tag { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Starts the Timer if it's stopped. Does nothing if it's running.
        /// </summary>
        public void Start(bool runNow=true)
        {
            isStarted = true;
            // runNow fires at once, then every interval. An infinite interval fires that once
            // only.
            taskTimer.Change(runNow ? TimeSpan.Zero : timerInterval, timerInterval);    // run it immediately
        }

        /// <summary>
        /// Stop the timer, no way to restart it unless Start is called.
        /// This also signals the timer to stop, but if the timer function
        /// is currently still executing, it will keep executing, so
        /// check StopRequested in your function or you can hang.
        /// </summary>
        public void Stop()
        {
            // StopRequested is set only while a callback runs, and the wrapper clears it when that
            // callback returns, so the callback must poll it.
            isStarted = false;
            if (isCallbackActive)
                StopRequested = true;
            try
            {
                taskTimer?.Change(Timeout.Infinite, Timeout.Infinite); 
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception occured while stopping timer");
            }
        }

        /// <summary>
        /// Re-starts timer with original interval (or starts if it isn't running)
        /// </summary>
        public void Kick()
        {
            // Fires once now. When stopped, the timer does not resume periodic firing.
            taskTimer.Change(TimeSpan.Zero, isStarted ? timerInterval : Timeout.InfiniteTimeSpan);
        }


        /// <summary>
        /// Internal routine that sets the timer interval and restarts it as needed
        /// </summary>
        /// <param name="interval"></param>
        private void ChangeInterval(TimeSpan interval)
        {
            // While started, the countdown restarts with the new value. Otherwise the value waits
            // for the next Start. An infinite interval (-1 ms) stops the timer.
            timerInterval = interval;
            if (isStarted)
            {
                if (interval.TotalMilliseconds == -1)
                    Stop();
                else
                    taskTimer.Change(interval, interval);
            }
        }

        /// <summary>
        /// Timer callback function which calls the TimerFunction
        /// Accounts for potentially overlapping timer events.
        /// </summary>
        /// <param name="state"></param>
        private void TimerFunctionWrapper(object state)
        {
            // Counts every tick, including the ones skipped below.
            Interlocked.Increment(ref timerCount);
            // Ticks can overlap on pool threads. Without AllowReentry an overlapping tick is
            // skipped and counted, not queued. The lock is the instance itself, so outside code
            // locking it also blocks callbacks.
            if (AllowReentry || Monitor.TryEnter(this))       // only one thread can grab timer token
            {
                Interlocked.Increment(ref activeCallbacks);
                this.isCallbackActive = true;
                try
                {
                    int count = Interlocked.Increment(ref callbackCount);
                    Logger.Log($"TaskTimer '{Name}' - invoking Callback, CallbackCount = {count}");
                    LastCallback = DateTime.Now;
                    timerFunction.Invoke(Tag);       // Fire the timer function pointer

                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Exception in Callback of TaskTimer '" + Name + "'");
                }

                // Cleared when the last running callback returns so a later Start runs normally.
                if (Interlocked.Decrement(ref activeCallbacks) == 0)
                {
                    StopRequested = false;
                    this.isCallbackActive = false;
                }
                // With AllowReentry no lock was taken, so release only if this thread holds it.
                if (Monitor.IsEntered(this))     // release our timer function token
                    Monitor.Exit(this);
            }
            else
            {
                Logger.LogWarning("TaskTimer '" + Name + "' - Callback still executing, reentry not allowed!");
                Interlocked.Increment(ref reentryDeniedCount);
            }
        }
    }
}
