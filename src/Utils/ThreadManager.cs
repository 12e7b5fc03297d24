/*
 * Starts named tasks, work items and timers whose callbacks log exceptions through AudioLogger
 * instead of letting them escape. When TraceMode is on, each creation captures the creating stack.
 * Each callback then registers its thread in m_threads by managed thread id on entry and removes
 * it on exit. DumpThreads reports that table with the create and current stacks.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace GALVETIX.Audio.Utils
{
	/// <summary>
	/// Thread manager.
	/// </summary>
	public static class ThreadManager
	{
		/// <summary>
		/// Wraps a System.Threading.Timer that is created stopped; Interval and AutoReset take
		/// effect only at the next Start.
		/// </summary>
		public class Timer : IDisposable
		{
			private System.Threading.Timer m_timer;
			private bool m_autoReset = true;
			private int m_interval = 100;

			public Timer(TimerCallback callback)
			{
				m_timer = new System.Threading.Timer(callback, null, Timeout.Infinite, Timeout.Infinite);
			}

			public bool AutoReset
			{
				get { return m_autoReset; }
				set { m_autoReset = value; }
			}

			public int Interval
			{
				get { return m_interval; }
				set { m_interval = value; }
			}

			public void Start()
			{
				// The first tick comes after one interval. With AutoReset false the period is
				// infinite, so the timer fires once. For Interval 100 and AutoReset true, a tick
				// comes every 100 ms.
				m_timer.Change(m_interval, m_autoReset ? m_interval : Timeout.Infinite);
			}

			public void Stop()
			{
				m_timer.Change(Timeout.Infinite, Timeout.Infinite);
			}

			public void Dispose()
			{
				m_timer.Dispose();
			}
		}


		enum ThreadType { Thread = 0, ThreadPool = 1, Timer = 2 }

		class ThreadTrace
		{
			private ThreadType m_type;
			private string m_name;
			private Thread m_thread;
			private StackTrace m_createStack;

			public ThreadTrace(ThreadType type, string name, Thread thread, StackTrace createStack)
			{
				m_type = type;
				m_name = name;
				m_thread = thread;
				m_createStack = createStack;
			}

			public ThreadType Type
			{
				get { return m_type; }
			}

			public string TypeStr
			{
				get
				{
					switch (m_type)
					{
						case ThreadType.Thread: return "Thread";
						case ThreadType.ThreadPool: return "ThreadPool";
						case ThreadType.Timer: return "Timer";
						default: return m_type.ToString();
					}
				}
			}

			public string Name
			{
				get { return m_name; }
			}

			public Thread Thread
			{
				get { return m_thread; }
			}

			public StackTrace CreateStack
			{
				get { return m_createStack; }
			}

			public StackTrace CurrentStack
			{
				get
				{
					try
					{
						// Suspending the calling thread would halt this code, so the caller's own
						// stack is captured directly.
						if (m_thread == Thread.CurrentThread) return new StackTrace(false);
						// Any other thread is suspended for the capture and resumed in finally;
						// any failure yields null.
						m_thread.Suspend();
						try
						{
							return new StackTrace(m_thread, false);
						}
						finally
						{
							m_thread.Resume();
						}
					}
					catch
					{
						return null;
					}
				}
			}
		}

		static bool s_traceMode = false;

		/// <summary>
		/// Nothing in this class sets this event, so Sleep waits out the full timeout.
		/// </summary>
		static ManualResetEvent m_sleepEvent = new ManualResetEvent(false);
		static Dictionary<int, ThreadTrace> m_threads = new Dictionary<int, ThreadTrace>();
		static object m_syncRoot = new object();

		public static bool TraceMode
		{
			get { return s_traceMode; }
			// Any change clears the table, so threads already running when tracing is turned on
			// never appear in it.
			set { if (s_traceMode != value) { s_traceMode = value; lock (m_syncRoot) { m_threads.Clear(); } } }
		}

		public static void Sleep(int milliseconds)
		{
			m_sleepEvent.WaitOne(milliseconds);
		}

		public static void Sleep(TimeSpan timeout)
		{
			m_sleepEvent.WaitOne(timeout);
		}

		public static Task CreateTask(string name, Action method)
		{
			StackTrace createTrace = null;
			if (s_traceMode)
			{
				try
				{
					createTrace = new StackTrace();
				}
				catch { }
			}

			// The task is returned unstarted with LongRunning. Exceptions from method are logged
			// and swallowed, so the task completes without fault.
			return new Task(new Action(() =>
			{
				traceThreadStart(ThreadType.Thread, name, createTrace);

				try
				{
					method();
				}
				catch (Exception ex) { AudioLogger.WriteLog(ex, "Thread '" + name + "' exit by error"); }
				finally
				{
					traceThreadStop();
				}
			}),
			TaskCreationOptions.LongRunning);
		}

		public static Task StartTask(string name, Action method)
		{
			Task task = CreateTask(name, method);
			task.Start();
			return task;
		}

		public static void QueueUserWorkItem(string name, Action method)
		{
			StackTrace createTrace = null;
			if (s_traceMode)
			{
				try
				{
					createTrace = new StackTrace();
				}
				catch { }
			}

			// Unlike CreateTask, this task uses default creation options, is started at once and
			// is not returned.
			Task task = new Task(() =>
			{
				traceThreadStart(ThreadType.ThreadPool, name, createTrace);

				try
				{
					method();
				}
				catch (Exception ex) { AudioLogger.WriteLog(ex, "Thread '" + name + "' exit by error"); }
				finally
				{
					traceThreadStop();
				}
			});

			task.Start();
		}

		public static Timer CreateTimer(string name, Action method)
		{
			StackTrace createTrace = null;
			if (s_traceMode)
			{
				try
				{
					createTrace = new StackTrace();
				}
				catch { }
			}

			// Registration and removal of the thread happen on every tick.
			return new Timer((state) =>
			{
				traceThreadStart(ThreadType.Timer, name, createTrace);

				try
				{
					method();
				}
				catch (Exception ex) { AudioLogger.WriteLog(ex, "Timer '" + name + "' error"); }
				finally
				{
					traceThreadStop();
				}
			});
		}

		public static void DumpThreads(StringBuilder sb)
		{
			try
			{
				// Outside trace mode nothing is written.
				if (!s_traceMode) return;

				lock (m_syncRoot)
				{
					int countThread = 0;
					int countPool = 0;
					int countTimer = 0;

					foreach (ThreadTrace r in m_threads.Values)
					{
						switch (r.Type)
						{
							case ThreadType.Thread: countThread++; break;
							case ThreadType.ThreadPool: countPool++; break;
							case ThreadType.Timer: countTimer++; break;
						}
					}

					// Counts by kind come first, then one block per thread with its id, kind, name
					// and both stacks.
					sb.AppendLine(string.Format("Totals: Thread: {0}, ThreadPool: {1}, Timer: {2}", countThread, countPool, countTimer));
					sb.AppendLine();

					foreach (ThreadTrace r in m_threads.Values)
					{
						sb.AppendLine(r.Thread.ManagedThreadId.ToString() + " (" + r.TypeStr + "): " + r.Name);

						sb.AppendLine("Create Stack:");
						try
						{
							dumpStack(sb, r.CreateStack);
						}
						catch (Exception ex)
						{
							sb.AppendLine("Error: " + ex.Message);
						}

						sb.AppendLine("Current Stack:");
						try
						{
							// CurrentStack suspends that thread briefly; a null result prints no
							// frames.
							dumpStack(sb, r.CurrentStack);
						}
						catch (Exception ex)
						{
							sb.AppendLine("Error: " + ex.Message);
						}

						sb.AppendLine();
					}
				}

				sb.AppendLine();
			}
			catch (Exception ex)
			{
				sb.AppendLine(ex.Message);
			}
		}

		private static void dumpStack(StringBuilder sb, StackTrace stackTrace)
		{
			if (stackTrace == null)
			{
				return;
			}

			for (int i = 0; i < stackTrace.FrameCount; i++)
			{
				var frame = stackTrace.GetFrame(i);
				if (frame == null) continue;
				MethodBase method = frame.GetMethod();
				if (method == null) continue;
				// Frames without a method are skipped; each printed line is the reflected type's
				// full name and the method name.
				sb.AppendLine("\t" + method.ReflectedType.FullName + "." + method.Name);
			}
		}

		private static void traceThreadStart(ThreadType type, string name, StackTrace trace)
		{
			if (s_traceMode)
			{
				try
				{
					lock (m_syncRoot)
					{
						// Add throws on an id that is already present; the catch then drops this
						// registration and keeps the existing entry.
						m_threads.Add(Thread.CurrentThread.ManagedThreadId,
										new ThreadTrace(type, name, Thread.CurrentThread, trace));
					}
				}
				catch { }
			}
		}

		private static void traceThreadStop()
		{
			if (s_traceMode)
			{
				try
				{
					lock (m_syncRoot)
					{
						// Because entries are keyed by thread id, a pool thread's entry lasts only
						// while its callback runs.
						m_threads.Remove(Thread.CurrentThread.ManagedThreadId);
					}
				}
				catch { }
			}
		}

	}
}
