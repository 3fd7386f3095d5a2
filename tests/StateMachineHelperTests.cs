/*
 * Checks StateMachineHelper<State> with a two-state table in which Initialized and Running lead
 * only to each other.
 */
namespace Agent.Messaging.Tests
{
    using System;
    using System.Collections.Generic;
    using Xunit;
    using State = SenderReceiverStateMachineState;

    public class StateMachineHelperTests
    {
        /// <summary>
        /// Each key is a state, and its value lists the states it may move to.
        /// </summary>
        private static Dictionary<State, IEnumerable<State>> Table()
        {
            return new Dictionary<State, IEnumerable<State>>
            {
                { State.Initialized, new[] { State.Running } },
                { State.Running, new[] { State.Initialized } }
            };
        }

        [Fact]
        public void ConstructorRefusesEmptyTableAndInitialStateThatIsNoKey()
        {
            // An empty table, or a starting state that is not a key, is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new StateMachineHelper<State>(new Dictionary<State, IEnumerable<State>>(), null, State.Initialized, true));
            Assert.Throws<ArgumentException>(() => new StateMachineHelper<State>(Table(), null, State.Starting, true));
        }

        [Fact]
        public void TransitionsFollowTheTableTheFlagAndTheSinkStates()
        {
            // Error is given as a sink state, and the last argument is false, so a move to the
            // current state is refused.
            var machine = new StateMachineHelper<State>(Table(), new[] { State.Error }, State.Initialized, false);

            Assert.Throws<InvalidOperationException>(() => machine.GoToState(State.Initialized));
            // A state with no table entry gives ArgumentOutOfRangeException, while a disallowed
            // move between listed states gives InvalidOperationException.
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.GoToState(State.Stopping));
            machine.GoToState(State.Running);
            Assert.True(machine.IsInState(State.Starting, State.Running));
            Assert.False(machine.IsInState(State.Starting, State.Stopping));
            Assert.Throws<InvalidOperationException>(() => machine.GoToState(State.Running));
            Assert.Equal(State.Running, machine.CurrentState);
            // Error is reachable from Running though no table entry lists it, and once there, no
            // move back to Running is allowed.
            machine.GoToState(State.Error);
            Assert.Equal(State.Error, machine.CurrentState);
            Assert.False(machine.CanGoToState(State.Running));

            // With the flag true, a move to the current state is allowed.
            var looping = new StateMachineHelper<State>(Table(), null, State.Initialized, true);
            Assert.True(looping.CanGoToState(State.Initialized));
        }
    }
}
