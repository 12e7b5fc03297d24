using System;
using System.Threading.Tasks;

namespace GALVETIX.Audio.Utils
{
	/// <summary>
	/// Async extentions.
	/// </summary>
	internal static class AsyncExtentions
	{
		/// <summary>
		/// Make result sync.
		/// </summary>
		/// <typeparam name="TResult">Resutlt type.</typeparam>
		/// <param name="task">Task.</param>
		/// <returns>Result.</returns>
		public static TResult Sync<TResult>(this Task<TResult> task)
		{
			// Int32.MaxValue milliseconds is about 24.8 days, which serves as the untimed wait.
			return Sync(task, Int32.MaxValue);
		}

		/// <summary>
		/// Make result sync.
		/// </summary>
		/// <typeparam name="TResult">Resutlt type.</typeparam>
		/// <param name="task">Task.</param>
		/// <param name="waitTimeout">Wait timeout in ms.</param>
		/// <returns>Result.</returns>
		public static TResult Sync<TResult>(this Task<TResult> task, int waitTimeout)
		{
			try
			{
				// Wait throws AggregateException on a faulted or cancelled task. The catch unwraps
				// it so callers see the inner exception type.
				task.Wait(waitTimeout);

				// On timeout the task keeps running; only the caller stops waiting.
				if (!task.IsCompleted)
				{
					throw new TimeoutException();
				}
				if (task.IsFaulted)
				{
					throw task.Exception;
				}

				return task.Result;
			}
			catch(AggregateException ex)
			{
				if (ex.InnerException != null)
				{
					throw ex.InnerException;
				}
				else if (ex.InnerExceptions.Count == 1)
				{
					throw ex.InnerExceptions[0];
				}
				else
				{
					throw ex;
				}
			}
		}
	}
}
