/*
 * Exercises StateMachineAsync with three states and three triggers, registering each state's
 * action through a wrapper that records every entry in _entered. Tests configure the permitted
 * transitions, start the machine with Run, then fire triggers and poll State to see which triggers
 * move it and which are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LoggerLibrary;
using StateMachineLibrary;
using Xunit;

namespace GarroRel.Tests
{
    public class StateMachineTests
    {
        public enum S { A, B, C }
        public enum T { Go, Back, Other }

        /// <summary>
        /// The callbacks are left empty; the tests only use the argument for its cancellation
        /// token.
        /// </summary>
        public class Arg : HostStateArg
        {
            public override void OnAwaitExternalTrigger() { }
            public override void OnStateChange() { }
            public override void OnStateMachineReset() { }
            public override void OnStateRefresh() { }
        }

        private readonly StateMachineAsync<S, T, Arg> _sm = new StateMachineAsync<S, T, Arg>("Test", S.A, new Arg(), new ConsoleLogger());
        private readonly List<S> _entered = new List<S>();

        private void register(S state, Func<Arg, Task> action = null)
        {
            // Records the entered state under a lock, since actions run off the test thread, then
            // runs the optional action or completes at once.
            _sm.RegisterState(state, arg =>
            {
                lock (_entered)
                    _entered.Add(state);
                return action?.Invoke(arg) ?? Task.CompletedTask;
            });
        }

        private void waitForState(S state)
        {
            Assert.True(SpinWait.SpinUntil(() => _sm.State == state, 3000), $"state {_sm.State}, not {state}");
        }

        [Fact]
        public async Task PermittedTriggerMovesAndOthersAreDropped()
        {
            register(S.A);
            register(S.B);
            _sm.ConfigureState(S.A).Permit(T.Go, S.B);
            List<string> changed = new List<string>();
            _sm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            await _sm.Run();
            // Other has no permit in A and is dropped, so only Go moves the machine to B, giving
            // two property notifications.
            _sm.Fire(T.Other);
            _sm.Fire(T.Go);
            waitForState(S.B);

            Assert.Equal(S.A, _sm.LastState);
            Assert.Equal(new[] { S.A, S.B }, _entered);
            Assert.Equal(2, changed.Count);
        }

        [Fact]
        public async Task DelayedFireIsDroppedOnceTheStateWasLeft()
        {
            register(S.A, arg =>
            {
                // Fires Back 300 ms after entering A. By then Go has moved the machine to B, which
                // also permits Back, yet it must still be in B 800 ms later.
                _sm.Fire(T.Back, TimeSpan.FromMilliseconds(300));
                return Task.CompletedTask;
            });
            register(S.B);
            _sm.ConfigureState(S.A).Permit(T.Go, S.B).Permit(T.Back, S.C);
            _sm.ConfigureState(S.B).Permit(T.Back, S.C);

            await _sm.Run();
            _sm.Fire(T.Go);
            Thread.Sleep(800);

            Assert.Equal(S.B, _sm.State);
        }

        [Fact]
        public async Task ExternalTriggerEndsTheWaitOrItsTimeoutFires()
        {
            register(S.A, arg =>
            {
                // On entering A, waits up to 400 ms for an external trigger, after which Other
                // fires toward C.
                _sm.AwaitExternalTrigger(TimeSpan.FromMilliseconds(400), T.Other);
                return Task.CompletedTask;
            });
            register(S.B);
            register(S.C);
            _sm.ConfigureState(S.A).Permit(T.Go, S.B).Permit(T.Other, S.C);
            _sm.ConfigureState(S.B).Permit(T.Back, S.A).Permit(T.Go, S.C);

            await _sm.Run();
            _sm.FireExternal(this, T.Go);
            waitForState(S.B);
            // B waits for nothing: the external trigger is dropped, and A's timeout with it.
            _sm.FireExternal(this, T.Go);
            Thread.Sleep(800);
            Assert.Equal(S.B, _sm.State);

            // Back re-enters A, which waits again; with no external trigger, the 400 ms timeout
            // then takes it to C.
            _sm.Fire(T.Back);
            waitForState(S.C);
            Assert.Equal(new[] { S.A, S.B, S.A, S.C }, _entered);
        }

        [Fact]
        public void ForcedTransitionEndsTheWaitWithoutTheActionsOwnFireLandingAfterIt()
        {
            CancellationToken tokenOfB = default;
            // A's action waits 30 s on its token, then fires Back if the wait was cancelled, or Go
            // otherwise.
            register(S.A, arg => Task.Delay(TimeSpan.FromSeconds(30), arg.CancellationToken)
                .ContinueWith(t => _sm.Fire(t.IsCanceled ? T.Back : T.Go)));
            register(S.B, arg =>
            {
                tokenOfB = arg.CancellationToken;
                return Task.CompletedTask;
            });
            _sm.ConfigureState(S.A).Permit(T.Back, S.C);
            _sm.ConfigureState(S.B).Permit(T.Back, S.C);

            _sm.Run();
            Thread.Sleep(300);
            // Forcing B is expected to end A's wait. The Back that A's continuation then fires
            // must not move B to C, and B's own token must not be cancelled.
            _sm.ForceStateTransition(S.B);
            waitForState(S.B);
            Thread.Sleep(500);

            Assert.Equal(S.B, _sm.State);
            Assert.Equal(new[] { S.A, S.B }, _entered);
            Assert.False(tokenOfB.IsCancellationRequested);
        }
    }
}
