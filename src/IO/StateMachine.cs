using System;
using System.Collections.Generic;

using System.Diagnostics;

namespace Fenlerio.Firmware.IO
{
	/// <summary>
	/// Generic table-driven state machine. Each state has a handler plus a map from handler result
	/// to next state. Run executes one step per call, so the caller drives the loop while IsRunning
	/// is set.
	/// </summary>
	public class StateMachine<ResultType, StateType>
		where ResultType : struct, IComparable
		where StateType : struct, IComparable
	{
		//
		// Internal datatypes
		//
		private class ResultVectorList : Dictionary<ResultType, StateType> { }
		private class ProgramList : Dictionary<StateType, ResultVectorList> { }
		private class HandlerList : Dictionary<StateType, StateItem> { }

		//
		// Helper datatypes
		//

		public interface IContext
		{
			void	InitializeState();
			void	EnterState();
			void	ExitState();
		}

		public delegate ResultType StateHandler(StateMachine<ResultType, StateType> Machine, IContext Context);

		//
		// Helper class (maintains state handlers and vectors)
		//
		public class StateItem
		{
			//
			// Member data
			//
			private ResultVectorList	m_Vectors;
			private StateHandler		m_Handler;
			private IContext			m_Context;

			public StateType	Name { get; private set; }

			internal StateItem(StateHandler handler, StateType name, IContext context)
			{
				Name		= name;
				m_Context	= context;
				m_Handler	= handler;
				m_Vectors	= new ResultVectorList();
			}

			public void			SetVector(ResultType result, StateType state)
			{
				// Setting a vector for an existing result replaces the earlier target state.
				if (m_Vectors.ContainsKey(result))	m_Vectors[result]	= state;
				else								m_Vectors.Add(result, state);
			}

			/// <summary>
			/// On a miss this returns false and leaves state untouched. Run relies on this so that
			/// an unmapped result keeps the current state.
			/// </summary>
			internal bool		GetVector(ResultType result, ref StateType state)
			{
				bool retVal = true;

				if (m_Vectors.ContainsKey(result))	state	= m_Vectors[result];
				else								retVal	= false;

				return(retVal);
			}

			internal ResultType	Run(StateMachine<ResultType, StateType> machine)
			{
				return(m_Handler(machine, m_Context));
			}

			internal IContext	Context
			{
				get
				{
					return(m_Context);
				}
			}
		}


		//
		// Private data members
		//
		private HandlerList		m_Handlers;
		private StateType		m_ProgramCounter;
		private StateType		m_EntryPoint;
		private ResultType		m_Pending;

		public StateMachine(StateType EntryPoint, ResultType PendingResult)
		{
			m_EntryPoint	= EntryPoint;
			m_ProgramCounter	= EntryPoint;
			m_Pending		= PendingResult;
			m_Handlers		= new HandlerList();
		}

		/// <summary>
		/// Adds a state handler to the end of the machine's program. This throws an exception if
		/// a state by the specified name exists.
		/// </summary>
		/// <param name="name">Name of the state</param>
		/// <param name="function">Handler function for the state</param>
		/// <returns>StateItem representing the item added to the program</returns>
		public virtual StateItem	AddHandler(StateType name, StateHandler function, IContext context)
		{
			// Handlers can't be added while running, because Run looks them up by the program
			// counter.
			if (IsRunning)	throw new InvalidOperationException("Machine is flagged as running");

			StateItem item = new StateItem(function, name, context);

			// Dictionary.Add throws ArgumentException on a duplicate state name.
			m_Handlers.Add(name, item);

			return(item);
		}

		private bool	m_IsRunning;
		public bool		IsRunning
		{
			get { return(m_IsRunning); }
			private set { m_IsRunning = value; }
		}

		public void		Reset()
		{
			if (IsRunning)	throw new InvalidOperationException("Machine is flagged as running");

			// Reset rewinds to the entry point and calls InitializeState on every registered
			// context. A context shared by several states is initialized once per state.
			m_ProgramCounter				= m_EntryPoint;
			foreach (KeyValuePair<StateType, StateItem> pair in m_Handlers)	pair.Value.Context.InitializeState();

		}

		public void		Stop()
		{
			IsRunning		= false;
		}

		public void		Start()
		{
			IsRunning		= true;
		}

		public void		Run()
		{
			if (!IsRunning)	throw new InvalidOperationException("Machine is not flagged as running");

			// The program counter starts at the entry point given to the constructor. A handler
			// must therefore be registered under it, or this lookup throws.
			StateItem toRun = m_Handlers[m_ProgramCounter];

			//
			// Execute the handler for this state and pass the result along to the next state.
			// A Pending result is a special return value indicating that the state has not
			// completed.
			//
			ResultType result = toRun.Run(this);
			// A result equal to the pending value keeps the program counter unchanged, so the same
			// handler runs again on the next Run call, and no exit or enter routine is called.
			if (0 == result.CompareTo(m_Pending))							// Start over this state
			{
			}
			else if (toRun.GetVector(result, ref m_ProgramCounter))			// Go to the next state - call into the exit/enter routines here
			{
				// ExitState goes to the context of the state being left. The new state's context
				// gets EnterState only after the program counter points at it.
				toRun.Context.ExitState();

				// This throws KeyNotFoundException if a vector names a state that was never added
				// with AddHandler.
				toRun = m_Handlers[m_ProgramCounter];

				toRun.Context.EnterState();
				Debug.WriteLine(string.Format("[StateMachine.Run] Entering state {0}", m_ProgramCounter.ToString()));
			}
			else															// This means that the handler returned an invalid state but class didn't catch the return value
			{}
		}
	}
}
