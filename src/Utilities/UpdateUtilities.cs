/*
 * Downloads the package at newVersion.DistUrl into a folder under the system temp path, then opens
 * the downloaded file with the shell's default handler. Progress and failures go to the output
 * window with the UPDATE prefix, and those log calls are not awaited. A true result only means the
 * process was launched, not that installation finished. A missing version, a missing URL, or any
 * exception gives false.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Resources;
using System.Diagnostics;
using System.IO;

namespace WelriFen.Extension.Utilities
{
    internal class UpdateUtilities
    {

        public static async Task<bool> InstallUpdateAsync(NewVersion newVersion, ICopilotOutputWindow outputWindow)
        {
            if (newVersion == null || string.IsNullOrEmpty(newVersion.DistUrl))
            {
                outputWindow.LogMessageAsync("Update failed: not found", logTime: true,prefix: "UPDATE");
                return false;
            }
            try
            {
                // Each resource name falls back to a built-in default when it is null.
                string tempFolderName = CopilotResource.InstallerTempFolder ?? "IxrarixCopilot";
                string tempPath = Path.Combine(Path.Combine(Path.GetTempPath(), tempFolderName));
                string tempFileName = CopilotResource.InstallerFileName ?? "tencent_copilot_tmp.vsix";
                string tempFilePath = Path.Combine(tempPath, tempFileName);
                outputWindow.LogMessageAsync("Downloading: " + tempFilePath + " ...", logTime: true,prefix: "UPDATE");
                using (HttpClient client = new HttpClient())
                {
                    using (Stream stream = await client.GetStreamAsync(newVersion.DistUrl))
                    {
                        try
                        {
                            // CreateNew throws an IOException when the file already exists or the
                            // folder is missing. It fails before any bytes are read, so the retry
                            // below can still use the same download stream.
                            using (FileStream fs = new FileStream(tempFilePath, FileMode.CreateNew))
                            {
                                await stream.CopyToAsync(fs);
                            }
                        }
                        catch (IOException)
                        {
                            // Creates the missing folder, or deletes the existing file, then makes
                            // one more attempt. If that attempt fails too, the outer catch logs
                            // the error and returns false.
                            if (!Directory.Exists(tempPath))
                            {
                                Directory.CreateDirectory(tempPath);
                            }
                            else if (File.Exists(tempFilePath))
                            {
                                File.Delete(tempFilePath);
                            }
                            using (FileStream fs = new FileStream(tempFilePath, FileMode.CreateNew))
                            {
                                await stream.CopyToAsync(fs);
                            }
                        }
                    }
                }
                outputWindow.LogMessageAsync("Installing: " + newVersion.Version + " ...", logTime: true,prefix: "UPDATE");
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = tempFilePath;
                processStartInfo.Arguments = newVersion.DistUrl;
                // Process.Start returns without waiting for the launched program.
                processStartInfo.UseShellExecute = true; // 使用操作系统默认程序打开文件
                Process.Start(processStartInfo);
                return true;

            }
            catch (Exception ex)
            {
                outputWindow.LogMessageAsync("Update failed: " + ExceptionUtilities.GetExceptionMessageSimple(ex), logTime: true,prefix: "UPDATE");
            }
            return false;
        }
    }
}
