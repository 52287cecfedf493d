using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Utils
{
    /// <summary>
    /// Folders that only their owner may use: on Windows an ACL granting the current user alone,
    /// elsewhere Unix mode 0700.
    /// </summary>
    public static class DirectoryManager
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        /// <summary>
        /// Creates the folder (and its parents) with owner-only access. An existing folder is left
        /// as it is unless restrictExisting is set, which applies owner-only access to it as well.
        /// Returns false on any failure.
        /// </summary>
        public static bool CreateLimitedAccessDirectory(string path, bool restrictExisting = false)
        {
            try
            {
                bool existed = Directory.Exists(path);
                Directory.CreateDirectory(path);
                if (existed && !restrictExisting)
                {
                    return true;
                }

                if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                {
                    return chmod(path, Convert.ToUInt32("700", 8)) == 0;
                }

                var owner = WindowsIdentity.GetCurrent().User;
                var security = new DirectorySecurity();
                security.SetOwner(owner);
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(path, security);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return false;
            }
        }
    }
}
