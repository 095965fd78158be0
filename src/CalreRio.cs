using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalreRio
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Broadcast after adding fonts so running programs reload their font lists.
        /// </summary>
        public const uint WM_FONTCHANGE = 0x001D;
        public const uint SMTO_ABORTIFHUNG = 0x0002;
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>
        /// Returns the number of fonts added, zero on failure. The font stays registered only for
        /// the current session.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        public static extern int AddFontResourceW(string lpFileName);

        /// <summary>
        /// Used with SMTO_ABORTIFHUNG so a hung top-level window cannot stall the broadcast; it
        /// returns zero on failure or timeout, with the error from GetLastError.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            uint Msg,
            UIntPtr wParam,
            IntPtr lParam,
            uint fuFlags,
            uint uTimeout,
            out UIntPtr lpdwResult);
    }

    internal sealed class PremiereTarget
    {
        public string Id;
        public string Label;
        public string ShortLabel;
        public string CepRoot;
        public string PremiereDir;
        public string ExecutablePath;
        public int Year;
        public bool RequiresAdmin;
        public bool Recommended;
        public int SortOrder;
    }

    internal sealed class InstalledCopy
    {
        public string Path;
        public string Label;
        public string TargetLabel;
        public string CepRoot;
        public string Version;
        public bool RequiresAdmin;
    }

    internal sealed class RemoteVersionInfo
    {
        public string Version;
        public bool UpdateAvailable;
        public bool UpdateRequired;
        public string DownloadPage;
    }

    internal sealed class VerifyResult
    {
        public string Path;
        public string Version;
        public string Runtime;
        public int FileCount;
    }
}
