/*
 * Shows the Windows shell folder picker through P/Invoke and reports the chosen file-system path.
 * The main window owns the picker when there is one, and the display-name buffer and the returned
 * item list are freed on every exit path. ShowDialog returns true with SelectedPath set, or false
 * on cancel or when the item has no file-system path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace SelraBex
{
    /// <summary>
    /// The shell's folder picker (SHBrowseForFolder).
    /// </summary>
    public class FolderBrowserDialog
    {
        private const uint BifReturnOnlyFsDirs = 0x0001;
        private const uint BifShareable = 0x8000;
        private const uint BifEditBox = 0x0010;
        private const uint BifNewDialogStyle = 0x0040;
        private const int MaxPath = 260;

        public bool ShowEditBox { get; set; }
        public bool BrowseShares { get; set; }
        public string SelectedPath { get; private set; }

        public bool? ShowDialog()
        {
            // Only file-system folders can be returned, in the new dialog style; the options add
            // an edit box or shared folders.
            var flags = BifReturnOnlyFsDirs | BifNewDialogStyle;
            if (ShowEditBox)
                flags |= BifEditBox;
            if (BrowseShares)
                flags |= BifShareable;

            var owner = Application.Current?.MainWindow;
            // Buffer of MaxPath two-byte Unicode characters that the shell fills with the display
            // name; the code never reads it.
            var displayName = Marshal.AllocHGlobal(MaxPath * 2);
            try
            {
                var browseInfo = new BrowseInfo
                {
                    hwndOwner = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle,
                    pszDisplayName = displayName,
                    lpszTitle = "Klasör seçiniz",
                    ulFlags = flags
                };

                var pidl = SHBrowseForFolder(ref browseInfo);
                // Zero means the user cancelled.
                if (pidl == IntPtr.Zero)
                    return false;

                try
                {
                    var path = new StringBuilder(MaxPath);
                    if (!SHGetPathFromIDList(pidl, path))
                        return false;
                    SelectedPath = path.ToString();
                    return true;
                }
                finally
                {
                    // The shell allocates the ID list with the COM allocator, so it is freed with
                    // FreeCoTaskMem.
                    Marshal.FreeCoTaskMem(pidl);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(displayName);
            }
        }

        /// <summary>
        /// Field order and Unicode strings must match the native BROWSEINFOW layout; unset fields
        /// stay zero, so no root or callback is used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BrowseInfo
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
        private static extern IntPtr SHBrowseForFolder(ref BrowseInfo browseInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder path);
    }
}
