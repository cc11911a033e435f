using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming

namespace Microsoft.VisualStudio.Setup.Configuration;

/// <summary>
///     ISetupInstance interface.
///     https://github.com/microsoft/vs-setup-samples/blob/main/setup-extension/Installer/cs/Microsoft.VisualStudio.Setup.Configuration.Native/ISetupInstance.cs.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("B41463C3-8866-43B5-BC33-2B0676F7F42E")]
public interface ISetupInstance
{
    /// <summary>
    /// Gets the installed version of the product or package.
    /// </summary>
    /// <returns>The installed version of the product or package.</returns>
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetInstallationVersion();
}
