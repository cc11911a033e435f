using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Resources;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace WelriFen.Extension.Utilities
{
    class UpdateUtilities
    {
        public static async Task<bool> InstallUpdateAsync(NewVersion newVersion, ICopilotOutputWindow outputWindow) 
        {
            if (newVersion == null || String.IsNullOrEmpty(newVersion.DistUrl))
            {
                outputWindow.LogMessageAsync("Update failed: not found", true, "UPDATE");
                return false;
            }
            try
            {
                string tempPath = Path.Combine(Path.GetTempPath(), CopilotResource.InstallerTempFolder ?? "IxrarixCopilot");
                string tempFilePath = Path.Combine(tempPath, CopilotResource.InstallerFileName ?? "tencent_copilot_tmp.vsix");
                outputWindow.LogMessageAsync("Downloading: " + tempFilePath + " ...", true, "UPDATE");
                // Download the file
                using (HttpClient client = new HttpClient())
                {
                    using (Stream stream = await client.GetStreamAsync(newVersion.DistUrl))
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(tempFilePath, FileMode.CreateNew))
                            {
                                await stream.CopyToAsync(fs);
                            }
                        } catch (IOException) {
                            if(!Directory.Exists(tempPath))
                            {
                                Directory.CreateDirectory(tempPath);
                            } else if (File.Exists(tempFilePath))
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
                outputWindow.LogMessageAsync("Installing: " + newVersion.Version + " ...", true, "UPDATE");
                // Execute the downloaded file
                Process.Start(new ProcessStartInfo
                {
                    FileName = tempFilePath,
                    Arguments = newVersion.DistUrl,
                    UseShellExecute = true
                });
                return true;
            } catch (Exception ex)
            {
                outputWindow.LogMessageAsync("Update failed: " + ExceptionUtilities.GetExceptionMessageSimple(ex), true, "UPDATE");
                return false;
            }
        }
    }
}
