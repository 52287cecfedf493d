/*
 * Starts an updater executable found next to the entry assembly, returning whether it existed and
 * was launched.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace DorriNor
{
    public class UpdateManager
    {
        public bool CheckForUpdate(string updaterExeName, bool forced)
        {
            string exePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), updaterExeName);

            if (File.Exists(exePath))
            {
                Process proc = new Process();
                proc.StartInfo.FileName = exePath;
                // Forced runs pass "/checknow", otherwise "/silent".
                proc.StartInfo.Arguments = forced ? "/checknow" : "/silent";
                proc.Start();
                return true;
            }

            return false;
        }
    }
}
