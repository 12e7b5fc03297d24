/*
 * Creates named background audio threads with the stack size from AudioConfig, and wraps each body
 * so its exceptions are logged instead of escaping. When TraceMode is on, each wrapped thread
 * registers itself by managed thread id on start, together with the stack captured where it was
 * created, and removes itself on exit. DumpThreads renders that registry with the creation and
 * current stacks. The registry is guarded by m_syncRoot, and changing TraceMode empties it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

namespace GALVETIX.Audio
{
	/// <summary>
	/// Provides diagnostic methods and tools to be used on an audio thread
	/// <para>Used to create thread using debug tools or reduce memory footprint by smaller thread stack size</para>
    /// </summary>
	public static class AudioThreadManager
    {
        private static bool m_traceMode = false;
        /// <summary>
        /// Holds only threads that started while TraceMode was on, keyed by ManagedThreadId.
        /// </summary>
        private static Dictionary<int, ThreadTrace> m_threads = new Dictionary<int, ThreadTrace>();
        private static object m_syncRoot = new object();

        public static bool TraceMode
        {
            get { return m_traceMode; }
            // Clearing on every change forgets threads started under the previous mode; a later
            // stop simply finds no entry.
            set { if (m_traceMode != value) { m_traceMode = value; lock (m_syncRoot) { m_threads.Clear(); } } }
        }

        /// <summary>
        /// The creation stack is taken on the calling thread, and only if tracing is on at that
        /// moment; the returned thread is not started.
        /// </summary>
        public static Thread CreateThread(string name, Action method)
        {
            StackTrace createTrace = null;
            if (m_traceMode)
            {
                try
                {
                    createTrace = new StackTrace(Thread.CurrentThread, false);
                }
                catch { }
            }
            // IsBackground lets the process exit while these threads still run.
            return (new Thread(delegate()
            {
                // Registers before the body runs and unregisters in finally, so the entry lasts
                // exactly as long as the body; exceptions from method are logged with the thread
                // name and not rethrown.
                traceThreadStart(name, createTrace);
                try
                {
                    try
                    {
                        method();
                    }
                    catch (Exception ex)
                    {
                        AudioLogger.WriteLog(ex, "Thread '" + name + "' exit by error");
                    }
                }
                finally
                {
                    traceThreadStop();
                }
            }, AudioConfig.C_THREAD_STACK_SIZE) { Name = name, IsBackground = true });
        }

        public static Thread StartThread(string name, Action method)
        {
            Thread th = CreateThread(name, method);
            th.Start();
            return (th);
        }

        /// <summary>
        /// Returns an empty string when tracing is off, and the exception message if building the
        /// dump fails; a failure on one stack is written inline and the dump continues.
        /// </summary>
        public static string DumpThreads()
        {
            try
            {
                if (m_traceMode)
                {
                    StringBuilder sb = new StringBuilder();
                    lock (m_syncRoot)
                    {
                        int cnt = m_threads.Count;
                        sb.AppendLine(string.Format("Audio Threads: {0}", cnt));
                        sb.AppendLine();
                        foreach (ThreadTrace etrace in m_threads.Values)
                        {
                            sb.AppendLine(etrace.Thread.ManagedThreadId + ": " + etrace.Name);
                            sb.AppendLine("Create Stack:");
                            try
                            {
                                dumpStack(sb, etrace.CreateStack);
                            }
                            catch (Exception exp)
                            {
                                sb.AppendLine("Error: " + exp.Message);
                            }
                            sb.AppendLine("Current Stack:");
                            try
                            {
                                dumpStack(sb, etrace.CurrentStack);
                            }
                            catch (Exception exp)
                            {
                                sb.AppendLine("Error: " + exp.Message);
                            }
                            sb.AppendLine();
                        }
                    }
                    return(sb.ToString());
                }
                else
                {
                    return(string.Empty);
                }
            }
            catch (Exception exp)
            {
                return(exp.Message);
            }
        }
        /// <summary>
        /// Writes one tab-indented line per frame as declaring type full name and method name; a
        /// null trace writes nothing.
        /// </summary>
        private static void dumpStack(StringBuilder sb, StackTrace stackTrace)
        {
            if (stackTrace == null) return;
            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                StackFrame frame = stackTrace.GetFrame(i);
                if (frame != null)
                {
                    MethodBase method = frame.GetMethod();
                    if (method != null)
                    {
                        sb.AppendLine("\t" + method.ReflectedType.FullName + "." + method.Name);
                    }
                }
            }
        }
        private static void traceThreadStart(string name, StackTrace trace)
        {
            if (m_traceMode)
            {
                try
                {
                    lock (m_syncRoot)
                    {
                        // Add throws on a duplicate id; the catch ignores that, which leaves the
                        // earlier entry in place.
                        m_threads.Add(Thread.CurrentThread.ManagedThreadId, new ThreadTrace(name, Thread.CurrentThread, trace));
                    }
                }
                catch { }
            }
        }
        private static void traceThreadStop()
        {
            if (m_traceMode)
            {
                try
                {
                    lock (m_syncRoot)
                    {
                        m_threads.Remove(Thread.CurrentThread.ManagedThreadId);
                    }
                }
                catch { }
            }
        }
        private class ThreadTrace
        {
            private string m_name;
            private Thread m_thread;
            private StackTrace m_createStack;

            public ThreadTrace(string name, Thread thread, StackTrace createStack)
            {
                m_name = name;
                m_thread = thread;
                m_createStack = createStack;
            }
            public string Name { get { return (m_name); } }
            public Thread Thread { get { return (m_thread); } }
            public StackTrace CreateStack { get { return (m_createStack); } }

            /// <summary>
            /// For another thread, the getter suspends it, captures its stack and resumes it in
            /// finally; for the calling thread it reads its own stack. Any exception yields null,
            /// which dumpStack skips.
            /// </summary>
            public StackTrace CurrentStack
            {
                get
                {
                    try
                    {
                        if (m_thread == Thread.CurrentThread) return (new StackTrace(false));
                        m_thread.Suspend();
                        try
                        {
                            return (new StackTrace(m_thread, false));
                        }
                        finally
                        {
                            m_thread.Resume();
                        }
                    }
                    catch
                    {
                        return (null);
                    }
                }
            }
        }
    }
}
