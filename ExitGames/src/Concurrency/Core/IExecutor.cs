using System;
using System.Collections.Generic;

namespace ExitGames.Concurrency.Core
{
	/// <summary>
	/// Runs the actions that a fiber hands over, one batch or one action at a time.
	/// </summary>
	public interface IExecutor
	{
		void Execute(List<Action> actionList);

		void Execute(Action action);
	}
}
