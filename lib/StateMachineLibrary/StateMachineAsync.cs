/*
 * Runs a state machine whose transitions are executed one at a time on a chained task queue. Each
 * entered state's async action is awaited before the next transition starts. Triggers are checked
 * against per-state permit tables when they run, not when they are fired. A visit counter ties
 * every fire to the state visit it was made in, so stale fires are dropped. ForceStateTransition
 * bypasses the permit tables, discards pending fires and cancels the running action's token.
 * States, actions and permits must be registered before Run, since those dictionaries are read
 * without the lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using LoggerLibrary;

namespace StateMachineLibrary
{
    public class StateMachineAsync<TState, TTrigger, THostStateArg> : INotifyPropertyChanged
        where THostStateArg : HostStateArg
    {
        public class StateConfiguration
        {
            /// <summary>
            /// Permitting the same trigger twice keeps only the last target.
            /// </summary>
            internal readonly Dictionary<TTrigger, TState> Permitted = new Dictionary<TTrigger, TState>();

            public StateConfiguration Permit(TTrigger trigger, TState target)
            {
                Permitted[trigger] = target;

                return this;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Alias { get; }
        public THostStateArg HostStateArg { get; }
        public TState State { get; private set; }
        public TState LastState { get; private set; }

        private readonly ConsoleLogger _appLogger;
        private readonly Dictionary<TState, Func<THostStateArg, Task>> _actions = new Dictionary<TState, Func<THostStateArg, Task>>();
        private readonly Dictionary<TState, StateConfiguration> _configurations = new Dictionary<TState, StateConfiguration>();
        private readonly object _lock = new object();

        // Transitions run one at a time, in the order they were asked for, each action awaited
        // before the next.
        private Task _queue = Task.CompletedTask;
        // Every entry into a state, and every forced transition asked for, starts a new visit. A
        // fire belongs to the visit in which it was made and is dropped once that visit is over.
        private long _visit = 0;
        /// <summary>
        /// -1 means no wait is pending. Visits start at 0 and only grow, so -1 never matches
        /// _visit.
        /// </summary>
        private long _externalTriggerVisit = -1;
        /// <summary>
        /// Replaced at each forced transition. Its token is handed to the action of each state
        /// entered afterwards.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        public StateMachineAsync(string alias, TState startingState, THostStateArg hostStateArg, ConsoleLogger appLogger)
        {
            Alias = alias;
            State = startingState;
            LastState = startingState;
            HostStateArg = hostStateArg;
            _appLogger = appLogger;
        }

        /// <summary>
        /// A state without an action is still entered and notified, and then the queue moves on at
        /// once.
        /// </summary>
        public void RegisterState(TState state, Func<THostStateArg, Task> action)
        {
            _actions[state] = action;
        }

        public StateConfiguration ConfigureState(TState state)
        {
            if (!_configurations.TryGetValue(state, out StateConfiguration configuration))
            {
                configuration = new StateConfiguration();
                _configurations[state] = configuration;
            }

            return configuration;
        }

        /// <summary>
        /// Enters the starting state. The task ends with the starting state's action; the machine
        /// then goes on by itself.
        /// </summary>
        public Task Run()
        {
            // The reset callback runs before the starting state's OnStateChange, because
            // enterState is queued only after it returns.
            HostStateArg.OnStateMachineReset();

            lock (_lock)
            {
                return enqueue(() => enterState(State, true));
            }
        }

        public void Fire(TTrigger trigger)
        {
            lock (_lock)
            {
                // The visit is captured at the time of the call. If the state changes before this
                // trigger runs, applyTrigger drops it.
                long visit = _visit;

                enqueue(() => applyTrigger(visit, trigger));
            }
        }

        public void Fire(TTrigger trigger, TimeSpan delay)
        {
            long visit;

            lock (_lock)
            {
                // The visit is taken now, not when the delay ends. For example, a 5 s timeout
                // fired in visit 3 is dropped if any transition has happened within those 5 s.
                visit = _visit;
            }

            Task.Delay(delay).ContinueWith(t =>
            {
                lock (_lock)
                {
                    enqueue(() => applyTrigger(visit, trigger));
                }
            });
        }

        /// <summary>
        /// The current visit waits for FireExternal; if none comes within timeout, trigger is
        /// fired. A negative timeout waits for ever.
        /// </summary>
        public void AwaitExternalTrigger(TimeSpan timeout, TTrigger trigger)
        {
            lock (_lock)
            {
                // Marks the current visit as waiting, so only a FireExternal made before this
                // visit ends is accepted.
                _externalTriggerVisit = _visit;
            }

            HostStateArg.OnAwaitExternalTrigger();

            // The timeout fire and an external fire share one visit, so whichever is applied first
            // moves the state and the other is then dropped as stale.
            if (timeout >= TimeSpan.Zero)
                Fire(trigger, timeout);
        }

        public void FireExternal(object sender, TTrigger externalTrigger)
        {
            lock (_lock)
            {
                // Drops external triggers that arrive when no wait was started, or after a
                // transition has already ended the waiting visit.
                if (_externalTriggerVisit != _visit)
                {
                    _appLogger?.LogInfo($"{Alias}: External trigger '{externalTrigger}' from '{sender}' dropped, no wait pending in '{State}'.");

                    return;
                }

                // Clearing the mark means a second external trigger in the same visit is dropped.
                _externalTriggerVisit = -1;

                long visit = _visit;

                enqueue(() => applyTrigger(visit, externalTrigger));
            }
        }

        /// <summary>
        /// Goes to the state whatever the current one permits. Fires made before it are dropped,
        /// and the wait of the current action is cancelled.
        /// </summary>
        public void ForceStateTransition(TState state)
        {
            CancellationTokenSource cancelled;

            lock (_lock)
            {
                // Bumping the visit at request time makes every fire already queued or delayed for
                // the old visit stale, including ones queued ahead of this transition.
                ++_visit;

                enqueue(() => enterState(state, false));

                // The old source is cancelled outside the lock, so cancellation callbacks cannot
                // run while the lock is held. The new token goes to the next entered state.
                cancelled = _cts;
                _cts = new CancellationTokenSource();
            }

            cancelled.Cancel();
        }

        private Task enqueue(Func<Task> transition)
        {
            // Each transition starts only after the previous one, and its action, has finished,
            // whatever its outcome. Callers hold _lock, so the chain order matches the order of
            // the requests.
            _queue = _queue.ContinueWith(t => transition(), TaskScheduler.Default).Unwrap();

            return _queue;
        }

        private Task applyTrigger(long visit, TTrigger trigger)
        {
            TState target;

            lock (_lock)
            {
                // A fire whose visit has ended is dropped without logging.
                if (visit != _visit)
                    return Task.CompletedTask;

                if (!_configurations.TryGetValue(State, out StateConfiguration configuration) ||
                    !configuration.Permitted.TryGetValue(trigger, out target))
                {
                    _appLogger?.LogError($"{Alias}: Trigger '{trigger}' is not permitted in state '{State}', dropped.");

                    return Task.CompletedTask;
                }
            }

            return enterState(target, false);
        }

        private async Task enterState(TState state, bool isStart)
        {
            bool isRefresh;

            lock (_lock)
            {
                ++_visit;

                // Re-entering the current state, through a permit or a forced transition, counts
                // as a refresh. Only Run's entry always counts as a change.
                isRefresh = !isStart && EqualityComparer<TState>.Default.Equals(State, state);

                LastState = State;
                State = state;

                // The token is read inside the lock, so it is the one a later ForceStateTransition
                // will cancel.
                HostStateArg.CancellationToken = _cts.Token;
            }

            if (isRefresh)
                HostStateArg.OnStateRefresh();
            else
                HostStateArg.OnStateChange();

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));

            if (!_actions.TryGetValue(state, out Func<THostStateArg, Task> action))
                return;

            try
            {
                // An exception thrown by an action is logged and swallowed, so the queue keeps
                // running.
                await action(HostStateArg);
            }
            catch (Exception ex)
            {
                _appLogger?.LogError($"{Alias}: State '{state}' action threw: {ex.Message}");
            }
        }
    }
}
