/*
 * Saves chat sessions as JSON files in a .vs folder next to the open solution, or next to the
 * project when there is no solution. The folder is found again on every Store and Get call. An
 * empty path means there is nowhere to store: Store writes nothing, Get returns "", and the public
 * getters turn "" into null. The current-session file and the history file use names taken from
 * resources and are each rewritten whole on every save.
 */
using WelriFen.Extension.Web.Contracts;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using WelriFen.Extension.Utilities;
using WelriFen.Resources;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace WelriFen.Extension.Web.MessageHandler
{
    internal class LocalStorageSession
    {
        private readonly string CurrentSessionFile = CopilotResource.ChatCurrentSessionJsonFile;
        private readonly string ChatHistoryFile = CopilotResource.ChatHistorySessionJsonFile;

        /// <summary>
        /// 通过IVsSolution判断是否在solution中
        /// </summary>
        public bool IsSolution => Package.GetGlobalService(typeof(IVsSolution)) != null;
        /// <summary>
        /// 通过IVsProject判断是否在project中
        /// </summary>
        public bool IsProject => Package.GetGlobalService(typeof(IVsProject)) != null;

        /// <summary>
        /// 获取.vs文件夹路径
        /// </summary>
        /// <returns>返回.vs文件夹路径</returns>
        private string GetVsFolderPath()
        {
            // With neither service available, the empty string tells Store and Get that there is
            // nowhere to store.
            if (!IsSolution && !IsProject)
            {
                return "";
            }
            var vsFolderPath = "";

            // The solution comes first. The project service is asked only when the solution
            // service is missing, not when the solution gives no file.
            if (IsSolution)
            {
                var vsSolution = Package.GetGlobalService(typeof(IVsSolution)) as IVsSolution;
                // Any HRESULT other than 0 (S_OK), or no solution file, leaves vsFolderPath empty, so
                // nothing is read or written.
                int hr = vsSolution.GetSolutionInfo(out var _, out var slnFile, out var _);
                if (hr == VSConstants.S_OK && !string.IsNullOrEmpty(slnFile))
                {
                    // For example, C:\src\App\App.sln gives C:\src\App\.vs.
                    vsFolderPath = Path.Combine(System.IO.Path.GetDirectoryName(slnFile), ".vs");
                }
            }
            else
            {
                if (IsProject)
                {
                    var vsProject = Package.GetGlobalService(typeof(IVsProject)) as IVsProject;
                    // VSITEMID_ROOT asks for the root item's document, which is the project file
                    // path.
                    int hr = vsProject.GetMkDocument(VSConstants.VSITEMID_ROOT, out var projectFile);
                    if (hr == VSConstants.S_OK)
                    {
                        var projectDir = System.IO.Path.GetDirectoryName(projectFile);
                        vsFolderPath = Path.Combine(projectDir, ".vs");
                    }
                }
            }
            return vsFolderPath;
        }

        private void Store(string fileName, object content)
        {
            var path = GetVsFolderPath();
            // An empty path means no location was found. The call returns quietly, and the caller
            // gets no sign that nothing was saved.
            if (path == "")
            {
                return;
            }
            // CreateDirectory creates any missing parent folders and does nothing if the folder
            // already exists.
            System.IO.Directory.CreateDirectory(path);
            var filePath = Path.Combine(path, fileName);
            string  data = JsonUtilities.SerializeObject(content, false);
            // WriteAllText replaces the whole file, so the latest save wins and nothing is
            // appended.
            File.WriteAllText(filePath, data);
        }

        private string Get(string fileName)
        {
            var path = GetVsFolderPath();
            if (path == "")
            {
                return "";
            }
            var filePath = Path.Combine(path, fileName);
            // A missing file is treated the same as a missing folder: both give "".
            if (File.Exists(filePath))
            {
                return File.ReadAllText(filePath);
            }
            return "";
        }
        public void StoreCurrentChatSession(CurrentChatSessionMessage.CurrentChatSessionWithVersion session)
        {
            Store(CurrentSessionFile, session);
        }

        public void StoreHistorySession(List<CurrentChatSessionMessage.ChatSession> sessions)
        {
            // The full history list is written each time, so the caller must pass every session it
            // wants to keep.
            Store(ChatHistoryFile, sessions);
        }

        public CurrentChatSessionMessage.CurrentChatSessionWithVersion GetCurrentSession()
        {
            var storeString = Get(CurrentSessionFile);
            // "" from Get becomes null here, and the handlers swap in their own empty defaults.
            if (string.IsNullOrEmpty(storeString))
            {
                return null;
            }
            return JsonUtilities.DeserializeObject<CurrentChatSessionMessage.CurrentChatSessionWithVersion>(storeString);
        }

        public List<CurrentChatSessionMessage.ChatSession> GetHistoryChatSessions()
        {
            var storeString = Get(ChatHistoryFile);
            if (string.IsNullOrEmpty(storeString))
            {
                return null;
            }
            return JsonUtilities.DeserializeObject<List<CurrentChatSessionMessage.ChatSession>>(storeString);
        }
    }

}
