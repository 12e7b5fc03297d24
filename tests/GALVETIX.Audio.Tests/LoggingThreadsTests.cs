using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using GALVETIX.Audio.Utils;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	public class LoggingThreadsTests
	{
		/// <summary>
		/// Polls every 10 ms and fails the test after 30 s rather than hang.
		/// </summary>
		private static void waitFor(Func<bool> condition)
		{
			var sw = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "timed out");
				Thread.Sleep(10);
			}
		}

		[Fact]
		public void LoggerRaisesAudioEventWithExceptionChain()
		{
			AudioLogEventArgs got = null;
			EventHandler<AudioLogEventArgs> handler = (s, e) => got = e;
			// The event is static, so it is detached in finally, or later tests would keep feeding
			// it.
			AudioLogger.AudioEvent += handler;
			try
			{
				AudioLogger.WriteLog(new Exception("outer", new Exception("inner")), "what failed");
			}
			finally
			{
				AudioLogger.AudioEvent -= handler;
			}
			// got is read right after WriteLog returns, so the event has to be raised before that.
			Assert.Equal(AudioLogSeverity.Error, got.Severity);
			Assert.Contains("what failed", got.Message);
			Assert.Contains("outer", got.Message);
			Assert.Contains("inner", got.Message);
		}

		[Fact]
		public void ThreadManagersRunAndTraceTheirThreads()
		{
			var release = new ManualResetEvent(false);
			// Trace mode is static; it is switched on before the threads start so they are
			// recorded, and off in finally for the other tests.
			AudioThreadManager.TraceMode = true;
			ThreadManager.TraceMode = true;
			try
			{
				var thread = AudioThreadManager.StartThread("audio-test-thread", () => release.WaitOne());
				// The task throws after release; task.Wait must still return true.
				var task = ThreadManager.StartTask("task-test-thread", () => { release.WaitOne(); throw new Exception("swallowed"); });
				waitFor(() => AudioThreadManager.DumpThreads().Contains("audio-test-thread"));
				var sb = new StringBuilder();
				waitFor(() => { sb.Clear(); ThreadManager.DumpThreads(sb); return sb.ToString().Contains("task-test-thread"); });

				release.Set();
				Assert.True(thread.Join(30000));
				Assert.True(task.Wait(30000));
				// A thread that ended while traced leaves the dump.
				waitFor(() => !AudioThreadManager.DumpThreads().Contains("audio-test-thread"));
			}
			finally
			{
				release.Set();
				AudioThreadManager.TraceMode = false;
				ThreadManager.TraceMode = false;
			}

			int ticks = 0;
			using (var timer = ThreadManager.CreateTimer("timer-test", () => Interlocked.Increment(ref ticks)))
			{
				timer.Interval = 10;
				timer.Start();
				waitFor(() => ticks >= 2);
			}
		}

		[Fact]
		public void AudioThreadEndedWhileTraceModeWasOffIsNotDumped()
		{
			var release = new ManualResetEvent(false);
			AudioThreadManager.TraceMode = true;
			try
			{
				var thread = AudioThreadManager.StartThread("audio-untraced-end", () => release.WaitOne());
				waitFor(() => AudioThreadManager.DumpThreads().Contains("audio-untraced-end"));
				// Tracing is off while the thread ends, then on again: the thread must still not
				// be listed.
				AudioThreadManager.TraceMode = false;
				release.Set();
				Assert.True(thread.Join(30000));
				AudioThreadManager.TraceMode = true;
				Assert.DoesNotContain("audio-untraced-end", AudioThreadManager.DumpThreads());
			}
			finally
			{
				release.Set();
				AudioThreadManager.TraceMode = false;
			}
		}

		[Fact]
		public void ThreadManagersLogAnErrorOfTheirThreads()
		{
			var logged = new StringBuilder();
			// The handler runs on the failing threads, so the builder is locked.
			EventHandler<AudioLogEventArgs> handler = (s, e) => { lock (logged) logged.AppendLine(e.Message); };
			AudioLogger.AudioEvent += handler;
			try
			{
				var thread = AudioThreadManager.StartThread("audio-error-thread", () => { throw new Exception("audio thread failed"); });
				var task = ThreadManager.StartTask("task-error-thread", () => { throw new Exception("task failed"); });
				Assert.True(thread.Join(30000));
				Assert.True(task.Wait(30000));
			}
			finally
			{
				AudioLogger.AudioEvent -= handler;
			}
			lock (logged)
			{
				Assert.Contains("audio-error-thread", logged.ToString());
				Assert.Contains("audio thread failed", logged.ToString());
				Assert.Contains("task-error-thread", logged.ToString());
				Assert.Contains("task failed", logged.ToString());
			}
		}

		[Fact]
		public void DumpThreadsFromATracedThreadReturns()
		{
			AudioThreadManager.TraceMode = true;
			ThreadManager.TraceMode = true;
			string audioDump = null;
			// Each dump is called from a thread the same manager traces, so it must not wait on
			// itself.
			var thread = AudioThreadManager.StartThread("audio-dump-thread", () => audioDump = AudioThreadManager.DumpThreads());
			var sb = new StringBuilder();
			var task = ThreadManager.StartTask("task-dump-thread", () => ThreadManager.DumpThreads(sb));
			// a dump that hangs keeps the trace lock, so trace mode is switched off only after both returned
			Assert.True(thread.Join(30000), "AudioThreadManager.DumpThreads hangs on its own thread");
			Assert.True(task.Wait(30000), "ThreadManager.DumpThreads hangs on its own thread");
			AudioThreadManager.TraceMode = false;
			ThreadManager.TraceMode = false;
			Assert.Contains("audio-dump-thread", audioDump);
			Assert.Contains("task-dump-thread", sb.ToString());
		}
	}
}
