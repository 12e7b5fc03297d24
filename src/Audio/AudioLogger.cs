using System;
using System.Text;
using System.Windows.Forms;

namespace GALVETIX.Audio
{
    /// <summary>
    /// Contains audio event arguments with severity and message of log to write or show to the user.
    /// </summary>
    public class AudioLogEventArgs : EventArgs
    {
        private AudioLogSeverity m_severity;
        private string m_message;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="severity">Message severity</param>
        /// <param name="message">Message to log</param>
        public AudioLogEventArgs(AudioLogSeverity severity, string message)
        {
            m_severity = severity;
            m_message = message;
        }

        /// <summary>
        /// Gets the logger message severity
        /// </summary>
        public AudioLogSeverity Severity => m_severity;

        /// <summary>
        /// Gets the logger message to audit
        /// </summary>
        public string Message => m_message;
    }

    /// <summary>
    /// Audio event logger.
    /// </summary>
    public static class AudioLogger
    {
        private static EventHandler<AudioLogEventArgs> e_audioEvent = null;

        /// <summary>
        /// Occurs when a new message event has been created in the audio code.
        /// </summary>
        public static event EventHandler<AudioLogEventArgs> AudioEvent
        {
            add
            {
                e_audioEvent += value;
            }
            remove
            {
                e_audioEvent -= value;
            }
        }

        /// <summary>
        /// Write log for internal events
        /// </summary>
        /// <param name="severity">Message severity level</param>
        /// <param name="message">Message to send</param>
        public static void WriteLog(AudioLogSeverity severity, string message)
        {
            try
            {
                // If no handler is subscribed, the message is dropped and no event args are built.
                if (e_audioEvent != null)
                {
                    // The sender is always null because the logger is static. The empty catch
                    // keeps a throwing handler from escaping into audio code, but any handlers
                    // after it in the invocation list are skipped for that message.
                    e_audioEvent(null, new AudioLogEventArgs(severity, message));
                }
            }
            catch { }
        }

        /// <summary>
        /// Write log from exception
        /// </summary>
        /// <param name="ex">Exception object to write message</param>
        public static void WriteLog(Exception ex)
        {
            // An empty description adds no leading line.
            WriteLog(ex, string.Empty);
        }

        /// <summary>
        /// Write log from exception
        /// </summary>
        /// <param name="ex">Exception object to write message</param>
        /// <param name="description">Exception description</param>
        public static void WriteLog(Exception ex, string description)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // A null or whitespace-only description is left out.
                if (!string.IsNullOrWhiteSpace(description))
                {
                    sb.AppendLine(description);
                }
                sb.AppendLine(ex.Message);
                sb.AppendLine("------------ StackTrace ------------ ");
                sb.AppendLine(ex.StackTrace);

                //while contains inner exceptions
                Exception inner = ex.InnerException;
                // Walks the whole inner-exception chain, outermost first.
                while (inner != null)
                {
                    sb.AppendLine("------------ Inner Exception ------------ ");
                    sb.AppendLine(inner.Message);
                    sb.AppendLine(inner.StackTrace);
                    inner = inner.InnerException;
                }

                sb.AppendLine("------------ End ------------ ");
            }
            catch { }

            // Runs outside the try so that whatever was built is still sent. For a null exception,
            // only the description line, if any, is logged.
            WriteLog(AudioLogSeverity.Error, sb.ToString());
        }
    }
}
