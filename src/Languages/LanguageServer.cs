using WelriFen.Extension.Logging;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using Microsoft.VisualStudio.LanguageServer.Client;
using Newtonsoft.Json;
using StreamJsonRpc;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Linq;

namespace WelriFen.Extension.Languages
{
    /// <summary>
    /// The class that launches and manages the lifetime of the language-server process.
    /// </summary>
    internal class LanguageServer : IDisposable
    {
        /// <summary>
        /// Connection to the language server process. The language client that we registered
        /// with Visual Studio can only deal with the language server process so we can only have one.
        /// </summary>
        internal Connection m_connection;

        private readonly LanguageClient Client;
        private readonly Process Process;

        private readonly IStatusManager StatusManager;
        private readonly ICopilotOutputWindow OutputWindow;

        internal ICustomRPCProxy m_rpcProxy;
        /// <summary>
        /// Exit flag kept as an int so Dispose can test and set it atomically with
        /// Interlocked.Exchange. 1 means exited and 0 means running.
        /// </summary>
        private int m_hasExited;

        public LanguageServer(Process process, LanguageClient client, IStatusManager statusManager, ICopilotOutputWindow outputWindow)
        {
            this.Process = process;
            this.Client = client;

            // Disposed goes to the same handler, so disposing the Process object also counts as an
            // exit. The HasExited check in the handler stops a repeated event from reporting
            // again.
            process.Exited += this.OnProcessExited;
            process.Disposed += this.OnProcessExited;
            process.ErrorDataReceived += this.OnStdErr;
            // Exited is raised only while EnableRaisingEvents is true.
            process.EnableRaisingEvents = true;
            // The connection reads the server's stdout and writes to its stdin, so TryCreate must
            // redirect both streams before this runs.
            this.m_connection = new Connection(process.StandardOutput.BaseStream, process.StandardInput.BaseStream);
            this.StatusManager = statusManager;
            OutputWindow = outputWindow;
            // OnStdErr writes to the output window, so the error lines are read only once it is set.
            process.BeginErrorReadLine();
        }

        public static LanguageServer TryCreate(LanguageClient client, IStatusManager statusManager, ICopilotOutputWindow outputWindow)
        {
            // Start the language server process.
            var process = new Process();
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // The executable is resolved next to this assembly, so it has to ship in the Resources
            // folder beside it.
            process.StartInfo.FileName = Path.Combine(assemblyPath, "Resources", "language-server-win-x64.exe");
            // Shell execution must be off, or the standard streams below cannot be redirected.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = true;

            bool success = process.Start();

            // Status is reported before the check, so a failed start is shown as well as a
            // successful one.
            statusManager.StartLsp(success);
            if (!success)
            {
                throw new ApplicationException("Failed to start language server");
            }

            return new LanguageServer(process, client, statusManager, outputWindow);
        }

        /// <summary>
        /// This event gets fired when we are no longer receiving data from the process
        /// because the process has exited/crashed.
        /// </summary>
        internal event EventHandler<bool> DidProcessExited;

        internal bool HasExited
        {
            get
            {
                return this.m_hasExited == 1;
            }
            set
            {
                if (value)
                {
                    // Handlers are told whether the flag was already set. The flag is written only
                    // after they return, so HasExited still reads its old value inside them.
                    var alreadyExited = this.m_hasExited == 1;
                    this.DidProcessExited?.Invoke(this, alreadyExited);
                }

                this.m_hasExited = value ? 1 : 0;
            }
        }

        public void Dispose()
        {
            // Kill the process if necessary.
            if (Interlocked.Exchange(ref this.m_hasExited, 1) == 0)
            {
                try
                {
                    this.Process.Kill();
                }
                catch (Exception e)
                {

                    OutputWindow.LogMessageAsync($"Failed to kill the language server with exception: {e.GetExceptionMessageSimple()}.", true, "");
                }
            }
            // The connection is disposed even when the process had already exited.
            this.m_connection.Dispose();
        }

        public void AttachRPCProxy(ICustomRPCProxy proxy)
        {
            m_rpcProxy = proxy;
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            if (HasExited)
            {
                return;
            }

            OutputWindow.LogMessageAsync($"Language server exited at {Process.ExitTime}. Code: {Process.ExitCode}", true, "LanguageServer");
            HasExited = true;
        }

        private void OnStdErr(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                OutputWindow.LogMessageAsync("Error null received.", true, "LanguageServer");
                return;
            }

            OutputWindow.LogMessageAsync(e.Data, true, "LanguageServer");
        }
    }
}
