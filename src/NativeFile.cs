/*
 * Thin kernel32 wrappers for handle-based file work that System.IO does not expose. Open gets a
 * handle on the object itself, including a link or a directory, and Info reads its identity:
 * volume serial, file index and attributes. ReplaceMove and Rename move a file with or without
 * overwriting. CreateDirectory applies an explicit security descriptor when the directory is
 * created. DeleteOnClose marks an already opened handle for removal. Every failure surfaces as a
 * Win32Exception or as an error code that callers can compare with the public Error constants.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CalteDex
{
    internal static class NativeFile
    {
        // Rights requested on handles, named so call sites read like the Win32 vocabulary.
        public const uint ReadControl = 0x00020000;
        public const uint WriteDac = 0x00040000;
        public const uint WriteOwner = 0x00080000;
        public const uint Delete = 0x00010000;
        public const uint FileReadAttributes = 0x00000080;
        public const uint GenericRead = 0x80000000;

        private const uint ShareAll = 7;            // read | write | delete
        private const uint OpenExisting = 3;
        private const uint FlagOpenReparsePoint = 0x00200000;
        /// <summary>
        /// Because of FlagOpenReparsePoint, a symbolic link or junction is opened itself rather
        /// than its target, so Info describes the link.
        /// </summary>
        private const uint FlagBackupSemantics = 0x02000000;   // needed to open a directory
        public const int ErrorFileNotFound = 2;
        public const int ErrorPathNotFound = 3;
        public const int ErrorAccessDenied = 5;
        public const int ErrorAlreadyExists = 183;
        public const int ErrorInvalidOwner = 1307;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string from, string to, uint flags);

        // Plain kernel32 wrappers: System.IO hides everything this module needs (per-handle security,
        // the atomic delete-on-close, and keeping a handle on a directory).
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateDirectory(string path, ref SECURITY_ATTRIBUTES security);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle h, int infoClass,
            ref byte deleteFile, int size);

        public static SafeFileHandle Open(string path, uint access, out int error)
        {
            SafeFileHandle h = CreateFile(path, access, ShareAll, IntPtr.Zero, OpenExisting,
                FlagOpenReparsePoint | FlagBackupSemantics, IntPtr.Zero);
            // Read immediately after CreateFile, before any other P/Invoke can overwrite the
            // thread's last error. The caller gets both the invalid handle and the code, for
            // example ErrorFileNotFound (2).
            error = h.IsInvalid ? Marshal.GetLastWin32Error() : 0;
            return h;
        }

        public static BY_HANDLE_FILE_INFORMATION Info(SafeFileHandle h)
        {
            BY_HANDLE_FILE_INFORMATION info;
            if (!GetFileInformationByHandle(h, out info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return info;
        }

        /// <summary>
        /// Opens with attribute-read access only, then disposes the handle before returning. The
        /// returned data is a snapshot and does not keep the object pinned.
        /// </summary>
        public static BY_HANDLE_FILE_INFORMATION Info(string path)
        {
            int err;
            using (SafeFileHandle h = Open(path, FileReadAttributes, out err))
            {
                if (h.IsInvalid) throw new Win32Exception(err);
                return Info(h);
            }
        }

        // Same-volume replace in one call: either the new file is fully in place or the old one is.
        public static void ReplaceMove(string from, string to)
        {
            // The REPLACE_EXISTING and WRITE_THROUGH flags. Write-through makes the call return
            // only after the move has been flushed to disk.
            const uint replaceExisting = 0x1, writeThrough = 0x8;
            if (!MoveFileEx(from, to, replaceExisting | writeThrough))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Used where the destination must not already exist (quarantining an object our caller has
        // just validated, where overwrite would silently destroy the original). Fails with
        // ERROR_ALREADY_EXISTS if `to` exists.
        public static void Rename(string from, string to)
        {
            if (!MoveFileEx(from, to, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Creates a directory whose DACL is taken from the supplied descriptor rather than inherited
        // (a new file normally inherits its parent's DACL; we need the closure directly at create
        // time so there is never a window where it is wrong). Returns false if it already existed.
        public static bool CreateDirectory(string path, byte[] securityDescriptor)
        {
            // Pinned so the garbage collector cannot move the descriptor bytes while the native
            // call reads them through the raw pointer. The finally block always frees the pin,
            // including on the throw path.
            GCHandle pin = GCHandle.Alloc(securityDescriptor, GCHandleType.Pinned);
            try
            {
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES
                {
                    nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                    lpSecurityDescriptor = pin.AddrOfPinnedObject(),
                    bInheritHandle = 0,
                };
                if (CreateDirectory(path, ref sa)) return true;
                int error = Marshal.GetLastWin32Error();
                if (error == ErrorAlreadyExists) return false;
                throw new Win32Exception(error);
            }
            finally
            {
                pin.Free();
            }
        }

        // Atomically: the object is removed when this last handle closes, closing the window in which
        // another local process could rename in a replacement between our identity check and a
        // directory-level delete.
        public static void DeleteOnClose(SafeFileHandle h)
        {
            byte on = 1;
            // Sets the one-byte DeleteFile flag of FILE_DISPOSITION_INFO. Windows requires the
            // handle to have been opened with Delete access, the constant above, or this fails
            // with access denied.
            if (!SetFileInformationByHandle(h, 4 /* FileDispositionInfo */, ref on, 1))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        /// <summary>
        /// Field order and sizes follow the Win32 structure exactly, because the marshaller copies
        /// it sequentially.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BY_HANDLE_FILE_INFORMATION
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint dwVolumeSerialNumber;
            public uint nFileSizeHigh, nFileSizeLow;
            public uint nNumberOfLinks;
            public uint nFileIndexHigh, nFileIndexLow;

            public bool IsReparsePoint
            {
                // FILE_ATTRIBUTE_REPARSE_POINT. With Open's flags this reports whether the opened
                // object is itself a link or junction.
                get { return (dwFileAttributes & 0x00000400) != 0; }
            }

            public bool IsDirectory
            {
                get { return (dwFileAttributes & 0x00000010) != 0; }
            }

            public ulong FileIndex
            {
                // Together with dwVolumeSerialNumber, this identifies the object on its volume.
                // For example, high 1 and low 2 give 0x0000000100000002.
                get { return ((ulong)nFileIndexHigh << 32) | nFileIndexLow; }
            }
        }
    }
}
