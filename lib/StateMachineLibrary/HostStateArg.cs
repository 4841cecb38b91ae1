using System.Threading;

namespace StateMachineLibrary
{
    /// <summary>
    /// The host's data that every state action gets. The machine calls the four members when a wait
    /// starts, when the state changes, when Run starts the machine, and when a state is entered
    /// again from itself.
    /// </summary>
    public abstract class HostStateArg
    {
        /// <summary>
        /// Cancelled by a forced transition, so that a wait inside the current action ends.
        /// </summary>
        public CancellationToken CancellationToken { get; internal set; }

        public abstract void OnAwaitExternalTrigger();
        public abstract void OnStateChange();
        public abstract void OnStateMachineReset();
        public abstract void OnStateRefresh();
    }
}
