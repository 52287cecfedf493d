using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DorriNor.Controls.NetworkBrowser
{
    /// <summary>
    /// Lets the user pick a computer on the local network with the Windows shell's computer
    /// browser.
    /// </summary>
    public static class ComputerBrowser
    {
        private const int CSIDL_NETWORK = 0x0012;
        private const uint BIF_BROWSEFORCOMPUTER = 0x1000;
        private const int MAX_PATH = 260;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            public IntPtr pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public IntPtr lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

        [DllImport("shell32.dll")]
        private static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);

        /// <summary>
        /// Shows the browser rooted at the network neighbourhood and returns the name of the chosen
        /// computer, or null when the user cancels. The shell dialog needs a single-threaded
        /// apartment, so it runs on its own thread and the caller waits for it; this makes the
        /// call safe from a worker thread too.
        /// </summary>
        public static string GetComputerName(string title)
        {
            string computerName = null;

            Thread thread = new Thread(() => computerName = Browse(title));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            return computerName;
        }

        private static string Browse(string title)
        {
            IntPtr root;
            if (SHGetSpecialFolderLocation(IntPtr.Zero, CSIDL_NETWORK, out root) != 0)
            {
                return null;
            }

            IntPtr displayName = Marshal.AllocHGlobal(MAX_PATH * 2);
            try
            {
                BROWSEINFO info = new BROWSEINFO
                {
                    pidlRoot = root,
                    pszDisplayName = displayName,
                    lpszTitle = title,
                    ulFlags = BIF_BROWSEFORCOMPUTER
                };

                IntPtr selected = SHBrowseForFolder(ref info);
                if (selected == IntPtr.Zero)
                {
                    return null;
                }

                Marshal.FreeCoTaskMem(selected);
                return Marshal.PtrToStringUni(displayName);
            }
            finally
            {
                Marshal.FreeHGlobal(displayName);
                Marshal.FreeCoTaskMem(root);
            }
        }
    }
}
