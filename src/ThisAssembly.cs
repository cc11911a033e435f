using System.Diagnostics;
using WelriFen.Extension.Auth;

namespace WelriFen.Extension
{
    /// <summary>
    /// Facts about this extension and its host that the requests and telemetry carry, and the
    /// signed-in session that AuthenticationManager keeps.
    /// </summary>
    internal static class ThisAssembly
    {
        public static readonly string PackageVersion = typeof(ThisAssembly).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// The version of the process that loaded the extension (devenv.exe in Visual Studio).
        /// </summary>
        public static readonly string IdeVersion = Process.GetCurrentProcess().MainModule?.FileVersionInfo.ProductVersion;

        /// <summary>
        /// Null while nobody is signed in.
        /// </summary>
        public static AuthenticatedSession Authentication { get; set; }
    }
}
