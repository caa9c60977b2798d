/*
 * Tests StateMachine<Results, States> using two states whose handlers record each run in a list,
 * while Context counters track enter and exit calls. A state is kept when its handler returns the
 * pending value or a result with no vector. Reset returns to the entry state given to the
 * constructor. Running before Start, or adding a second handler for the same state, throws.
 */
using System;
using System.Collections.Generic;

using Fenlerio.Firmware.IO;
using Xunit;

namespace Fenlerio.Firmware.Tests
{
    public class StateMachineTests
    {
        enum States { A = 0, B }
        enum Results { Pending = 0, Next, Unmapped }

        /// <summary>
        /// Counts EnterState and ExitState calls so the tests can see when a transition happens.
        /// </summary>
        class Context : StateMachine<Results, States>.IContext
        {
            public int Entered, Exited;
            public void InitializeState() { }
            public void EnterState() { ++Entered; }
            public void ExitState() { ++Exited; }
        }

        [Fact]
        public void Run_FollowsOnlyMappedNonPendingResults()
        {
            // Handler A dequeues one result per Run, so the third Run is the first that can leave
            // A.
            Queue<Results> results = new Queue<Results>(new[] { Results.Pending, Results.Unmapped, Results.Next });
            List<States> ran = new List<States>();
            Context a = new Context(), b = new Context();
            StateMachine<Results, States> machine = new StateMachine<Results, States>(States.A, Results.Pending);

            machine.AddHandler(States.A, (m, c) => { ran.Add(States.A); return results.Dequeue(); }, a).SetVector(Results.Next, States.B);
            machine.AddHandler(States.B, (m, c) => { ran.Add(States.B); return Results.Pending; }, b);
            machine.Start();

            machine.Run();      // Pending: stays in A
            machine.Run();      // no vector: stays in A
            Assert.Equal(0, a.Exited + b.Entered);

            machine.Run();      // Next: A is left, B entered
            Assert.Equal(1, a.Exited);
            Assert.Equal(1, b.Entered);
            // A was never entered, so Start did not call EnterState for the entry state.
            Assert.Equal(0, a.Entered);

            machine.Run();
            Assert.Equal(new[] { States.A, States.A, States.A, States.B }, ran.ToArray());
        }

        [Fact]
        public void Reset_StartsAtTheEntryPoint()
        {
            List<States> ran = new List<States>();
            StateMachine<Results, States> machine = new StateMachine<Results, States>(States.B, Results.Pending);

            machine.AddHandler(States.A, (m, c) => { ran.Add(States.A); return Results.Pending; }, new Context());
            machine.AddHandler(States.B, (m, c) => { ran.Add(States.B); return Results.Pending; }, new Context());
            // B is the entry point, so B runs first even though A's handler was added first.
            machine.Reset();
            machine.Start();
            machine.Run();

            Assert.Equal(new[] { States.B }, ran.ToArray());
        }

        [Fact]
        public void Misuse_Throws()
        {
            StateMachine<Results, States> machine = new StateMachine<Results, States>(States.A, Results.Pending);
            machine.AddHandler(States.A, (m, c) => Results.Pending, new Context());

            // Start was never called, so Run is rejected.
            Assert.Throws<InvalidOperationException>(() => machine.Run());
            Assert.Throws<ArgumentException>(() => machine.AddHandler(States.A, (m, c) => Results.Pending, new Context()));
        }
    }
}
