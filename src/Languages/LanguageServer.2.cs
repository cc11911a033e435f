using WelriFen.Extension.Logging;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using Microsoft.VisualStudio.LanguageServer.Client;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace WelriFen.Extension.Languages
{
    /// <summary>
    /// Owns the bundled language server process and the stream connection to it. Dispose kills the
    /// process at most once and always disposes the connection.
    /// </summary>
    class LanguageServer : IDisposable
    {
        private readonly LanguageClient Client;
        private readonly Process Process;

        private readonly IStatusManager StatusManager;
        private readonly ICopilotOutputWindow OutputWindow;

        /// <summary>
        /// Kept as an int, not a bool, so Dispose can flip it with Interlocked.Exchange; 1 means
        /// exited, 0 means running.
        /// </summary>
        private int m_hasExited = 0;

        internal bool HasExited
        {
            get => m_hasExited == 1;

            set
            {
                if (value)
                {
                    // True here means the flag was already set before this assignment, so handlers
                    // learn whether this is a repeat exit report.
                    bool handlersToCall = m_hasExited == 1;
                    // With no subscribers the event is null and this call throws, so a handler
                    // must be attached before the process can exit.
                    DidProcessExited.Invoke(this, handlersToCall);
                }

                // Set only after the handlers run, so a handler that reads HasExited still sees
                // the old value.
                m_hasExited = value ? 1 : 0;
            }
        }

        internal event EventHandler<bool> DidProcessExited;

        /// <summary>
        /// Stays null until AttachRPCProxy is called.
        /// </summary>
        internal ICustomRPCProxy m_rpcProxy = null;
        internal Connection m_connection = null;

        /// <summary>
        /// Starts the server executable from the Resources folder next to this assembly and reports
        /// the start result to the status manager before throwing on failure.
        /// </summary>
        public static LanguageServer TryCreate(
                        LanguageClient client,
                        IStatusManager statusManager,
                        ICopilotOutputWindow outputWindow)
        {
            Debug.Assert(client != null);

            Process process = new Process();

            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Configure filename and arguments
            process.StartInfo.FileName = Path.Combine(assemblyFolder, "Resources", "language-server-win-x64.exe");

            // Configure redirects and disable extra window
            process.StartInfo.UseShellExecute = false;
            // All three standard streams are redirected because the connection talks over stdout
            // and stdin and stderr is logged.
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = true;

            // Process.Start throws on a missing executable; a false return is handled below.
            bool started = process.Start();
            statusManager.StartLsp(started);

            if (!started)
            {
             throw new ApplicationException("Failed to start language server");
            }

            return new LanguageServer(process, client, statusManager, outputWindow);
        }

        public LanguageServer(Process process, LanguageClient client, IStatusManager statusManager, ICopilotOutputWindow outputWindow)
        {
            this.Process = process;
            this.Client = client;

            // Exited and Disposed share one handler; the HasExited guard keeps the exit from being
            // logged twice.
            process.Exited += OnProcessExited;
            process.Disposed += OnProcessExited;
            // ErrorDataReceived only fires after BeginErrorReadLine, which this class does not
            // call.
            process.ErrorDataReceived += OnStdErr;

            // Without this, Process never raises Exited.
            process.EnableRaisingEvents = true;
            m_connection = new Connection(process.StandardOutput.BaseStream, process.StandardInput.BaseStream);

            this.StatusManager = statusManager;
            this.OutputWindow = outputWindow;
        }

        public void Dispose()
        {
            // The exchange marks the server exited and returns the old value, so only the first
            // caller kills the process. Setting the field directly skips the HasExited setter and
            // its event.
            if (Interlocked.Exchange(ref m_hasExited, 1) == 0)
            {
                try
                {
                    Process.Kill();
                }
                catch (Exception e)
                {
                    // Kill throws if the process has already ended; that is logged, not rethrown,
                    // so the connection below is still disposed.
                    OutputWindow.LogMessageAsync("Failed to kill the language server with exception: " + e.GetExceptionMessageSimple() + ".", /* includeTimestamp : */ true, /* modulePrefix */ "");
                }
            }

            m_connection.Dispose();
        }

        public void AttachRPCProxy(ICustomRPCProxy proxy)
        {
            m_rpcProxy = proxy;
        }

        private void OnProcessExited(object Sender, EventArgs e)
        {
            // Since HasExited checks a variable, if the variable is initialized
            // then we are guaranteed to be safe
            if (HasExited)
            {
                return;
            }

            OutputWindow.LogMessageAsync(string.Format(
                "Language server exited at {0}. Code: {1}", Process.ExitTime, Process.ExitCode),
                /* includeTimestamp : */ true,
                /* modulePrefix */ "LanguageServer");

            // Raises DidProcessExited through the setter with false, since the flag was still 0.
            HasExited = true;
        }

        private void OnStdErr(object sender, DataReceivedEventArgs e)
        {
            // Null data marks the end of the stderr stream.
            if (e.Data == null)
            {
                OutputWindow.LogMessageAsync(
                    "Error null received.",
                    /* includeTimestamp : */ true,
                    /* modulePrefix */ "LanguageServer");
                return;
            }

            OutputWindow.LogMessageAsync(
                e.Data,
                /* includeTimestamp : */ true,
                /* modulePrefix */ "LanguageServer");
        }
    }
}
