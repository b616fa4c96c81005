/*
 * Holds the details of one failure as read-only text and joins them into a report: a build line,
 * the exception message, the inner message only when it is non-empty, then a blank line and the
 * stack trace.
 */
using System.Text;
namespace Solsarel.Core
{
    public class ApplicationErrorReport
    {
        public string Version { get; }
        public string Exception { get; }
        public string InnerException { get; }
        public string StackTrace { get; }

        public ApplicationErrorReport(string version, string exceptionMessage, string innerExceptionMsg, string stackTrace)
        {
            Version = version;
            Exception = exceptionMessage;
            InnerException = innerExceptionMsg;
            StackTrace = stackTrace;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine("Build: " + Version);
            sb.AppendLine(Exception);
            if (!string.IsNullOrEmpty(InnerException))
            {
                sb.AppendLine(InnerException);
            }

            // The blank line sets the stack trace apart from the messages above it.
            sb.AppendLine();
            sb.AppendLine(StackTrace);

            return sb.ToString();
        }
    }
}
