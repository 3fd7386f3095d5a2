using System;
using System.Collections.Generic;
using System.Diagnostics;            // for the conditional attribute (debugging control of state machine)
using System.IO.IsolatedStorage;
using System.Threading;
using System.Linq;

namespace Agent.Messaging
   {
   /// <summary>
   /// This is the state machine diagram for the sender/receiver "normal operations" state values.
   /// </summary>
   /// <remarks>Do not alter the numeric values of enum elements.</remarks>
   public enum SenderReceiverStateMachineState
      {
      /// <summary>
      /// The numeric values are fixed; do not renumber them.
      /// </summary>
      Uninitialized    =   0,
      Initialized      =   1,
      Starting         =   2,
      Running          =   3,
      Disconnected     =   4,
      Stopping         =   5,
      Error            =   6,
      Disposed         =   7
      }


   /// <summary>
   /// Little helper class to generically identify the result of waiting on a wait handle.
   /// </summary>
   public enum WaitHandleResult
      {
      Failed,
      NullHandle,
      Disposed,
      TimedOut,
      Acquired
      }


   /// <summary>
   /// This enumeration gives indicates possible result state after the message queue is visited.
   /// </summary>
   internal enum WaitLoopCoreResult
      {
      SenderAlive,
      MessagesWaiting,
      SenderDisconnected,
      StopReceived
      }


   /// <summary>
   /// This is a helper class that tracks allowed transitions between enumerated state values; you can use this to
   /// create your own writable state diagram, or you can use it to track read-only state diagrams chosen by some
   /// other agent.
   /// </summary>
   /// <typeparam name="T">A user-defined enumeration of possible state values.</typeparam>
   /// <remarks>The T template parameter must be enumerable, and implement IComparable (as a moderately
   /// strong constraint to reject structs that just happen to be enumerable).</remarks>
   public class StateMachineHelper<T> where T : struct, IComparable
      {
      /// <summary>
      /// Initializes the state machine; if the first state is to be progressed to property as a start state
      /// in the process, it must be included in the dictionary of allowed transitions.
      /// </summary>
      /// <param name="allowedTransitions">Required dictionary mapping of allowed transitions.</param>
      /// <param name="sinkStates">Optional list of state values (usually looping operators that can occur anytime) that can always be transitioned into.</param>
      /// <param name="initialState">Required initial state value.</param>
      /// <param name="allowTransitionToCurrentState">Whether we can loop a transition to the same state e.g., (X => X);
      /// note that this implicitly conflicts with the sink states requirement since a sink state is a state that can be
      /// transitioned to from anywhere else... so don't overly rely on whether or not a transition was actually allowed
      /// inside a callback method e.g., if your callback is responding to a "Starting => Running" transition you can't
      /// determine that this wasn't really "Starting => Starting" (since those transitions are always allowed).</param>
      public StateMachineHelper(IDictionary<T, IEnumerable<T>> allowedTransitions, IEnumerable<T> sinkStates, T initialState, bool allowTransitionToCurrentState)
         {
         // An empty map would reject every non-sink transition, so it is refused at construction.
         if (allowedTransitions == null || allowedTransitions.Count == 0)
            {
            throw new ArgumentException("Must have at least one transition defined", "allowedTransitions");
            }

         // The initial state must be a key so that the first transition check finds the
         // transitions out of it.
         if (!allowedTransitions.ContainsKey(initialState))
            {
            throw new ArgumentException("Initial state must exist as a start state in the allowedTransitions dictionary", "initialState");
            }

         this.currentState = initialState;
         this.allowedTransitions = allowedTransitions;
         // A null sink list becomes empty so Contains() needs no null check later.
         this.sinkStates = sinkStates ?? new T[] { };
         this.allowTransitionToCurrentState = allowTransitionToCurrentState;
         }

      /// <summary>
      /// Thread-Safe property for getting the current state.
      /// </summary>
      public T CurrentState
         {
         get
            {
            // Locks on this, the same lock GoToState holds, so a read never sees a state part way
            // through a transition.
            lock (this)
               {
               return this.currentState;
               }
            }
         }

      /// <summary>
      /// This value determines whether the application allows transitions back to the current state - that is,
      /// whether X ==> X is allowed; it is set when the state machine is created.
      /// </summary>
      public bool AllowTransitionToCurrentState
         {
         get
            {
            return allowTransitionToCurrentState;
            }
         }

      /// <summary>
      /// Returns true iff the state machine is in the indicated state.
      /// </summary>
      /// <param name="state">Test state.</param>
      /// <returns>Boolean indicating whether the state machine is in the indicated test state.</returns>
      public bool IsInState(T state)
         {
         return this.CurrentState.Equals(state);
         }

      /// <summary>
      /// Returns true iff the state machine is in one of the indicated states.
      /// </summary>
      /// <param name="possibleStates">Enumerates the set of possible state values to test against.</param>
      /// <returns>Returns true iff the state machine is in one of the indicated possble test states.</returns>
      public bool IsInState(IEnumerable<T> possibleStates)
         {
         // Throws if possibleStates is null; an empty set always gives false.
         return possibleStates.Contains(this.CurrentState);
         }

      /// <summary>
      /// Returns true iff the state machine is in one of the indicated states, given as separate arguments.
      /// </summary>
      /// <param name="possibleStates">The set of possible state values to test against.</param>
      /// <returns>Returns true iff the state machine is in one of the indicated possible test states.</returns>
      public bool IsInState(params T[] possibleStates)
         {
         return this.IsInState((IEnumerable<T>)possibleStates);
         }

      /// <summary>
      /// Asserts if the state machine isn't in the indicated state (an overly pedantic test, but still useful).
      /// </summary>
      /// <param name="state">State to test against.</param>
      [Conditional("DEBUG")]
      public void Assert(T state)
         {
         if (!this.IsInState(state))
            {
            Debug.Assert(false, "Current state " + this.CurrentState + " is not valid!");
            }
         }

      /// <summary>
      /// Asserts if the state machine isn't in one of any the indicated states (a better pedantic test for applications
      /// where a group of states represents the operation of other objects, say).
      /// </summary>
      /// <param name="possibleStates">Set of possible states to be in.</param>
      [Conditional("DEBUG")]
      public void Assert(IEnumerable<T> possibleStates)
         {
         if (!this.IsInState(possibleStates))
            {
            Debug.Assert(false, "Current state " + this.CurrentState + " is not valid!");
            }
         }

      /// <summary>
      /// Tests whether the state machine can transition to a new state.
      /// </summary>
      /// <param name="newState">State to test for transition.</param>
      /// <returns>True if the state is allowed.</returns>
      public bool CanGoToState(T newState)
         {
         Exception testFailure;
         return CanGoToState(newState, out testFailure);
         }


      /// <summary>
      /// This tests the legality of a transition, failing with a proper C# framework exception as necessary.
      /// </summary>
      /// <param name="newState">State to test for transition.</param>
      /// <param name="exception">The actual exception that would be thrown (if transitions cause hard exceptions).</param>
      /// <returns>True if the state is allowed.</returns>
      internal bool CanGoToState(T newState, out Exception exception)
         {
         exception = null;

         // Here we have to check to see whether the client application has deemed that this back transition is
         // okay, then we permit it, else we let it go through the normal "state exists in as a valid transition
         // path" code (since some of the items in the state diagram *are* conditional and can *only* be traversed
         // to or from other specific paths).
         if (newState.Equals(this.currentState) && this.AllowTransitionToCurrentState)
            {
            return true;
            }

         // What is so special about sink states?  Absolutely nothing except they allow U turns around so we have
         // to test for them separately so they're not treated the same way as the "normal transition path" states that
         // follow this test.
         if (this.sinkStates.Contains(newState))
            {
            return true;
            }

         // This branch re-asserts the definition of "valid states" since we have all this talk about sink states and
         // we don't want to leave any assumption that we might be in any state at all and transition to any other
         // state at all...
         if (!this.allowedTransitions.ContainsKey(newState))
            {
            exception = new ArgumentOutOfRangeException("newState", newState + " is not a valid state");
            return false;
            }

         // Here we finally check for an allowed transition - it's not the state values themselves we test against,
         // it's whether the transition between them is defined as legal.
         // A current state with no entry (a sink state left out of the map) allows no transition out.
         IEnumerable<T> legalTransitions;
         if (allowedTransitions.TryGetValue(this.currentState, out legalTransitions) && legalTransitions.Contains(newState))
            {
            return true;
            }

         exception = new InvalidOperationException("Can't switch from " + this.currentState + " to " + newState);
         return false;
         }


      /// <summary>
      /// This tests and finally performs the transition if possible.
      /// </summary>
      /// <param name="newState">The new state the client wants Z => Y.</param>
      /// <remarks>The reason we have two separate CanGoToState() overloads is that it would be nice
      /// for a client of this class to be able to externally query (say in a branch if statement)
      /// whether a transition is possible without catching exceptions; this method throws when the
      /// transition isn't allowed.</remarks>
      public void GoToState(T newState)
         {
         Exception exception = null;

         // The check and the assignment happen under one lock so two threads cannot both pass the
         // check and then overwrite each other's state.
         lock (this)
            {
            if (!this.CanGoToState(newState, out exception))
               {
               throw exception;
               }

            // We only actually perform the transition if it's legal to do so...
            this.currentState = newState;
            }
         }

      /// <summary>
      /// Whether or not it's valid for the client to transtion back to the current state (e.g., X =&gt; X, style circular transitions).
      /// </summary>
      /// <remarks>This can't be controlled on an individual basis; it's just an on/off behavior for all states.</remarks>
      private bool allowTransitionToCurrentState;

      /// <summary>
      /// Tracks the current state the state machine is actually in.
      /// </summary>
      private T currentState;

      /// <summary>
      /// Holds the transitions (mapped by a transition-from state) that the state machine will accept.
      /// </summary>
      private IDictionary<T, IEnumerable<T>> allowedTransitions;

      /// <summary>
      /// Holds the set of state values causing transitions Z =&gt; Y =&gt; Z style turnarounds (usually for ongoing,
      /// repetitive transactions that should not care what the current state is).
      /// </summary>
      private IEnumerable<T> sinkStates;
      }
   }
