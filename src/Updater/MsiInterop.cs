/*
 * Reads Windows Installer data through msi.dll. It checks that a package keeps all its cabinets
 * inside itself, finds the installed product code for an upgrade family, and looks up a product's
 * cached local package. HasEmbeddedCabinets opens the database read-only (zero persist argument),
 * uses ColumnValues to pull the Media cabinet names and the _Streams names, then matches them.
 * Handles are closed in finally blocks, and failures become null or false rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CalteDex.Updater
{
    // Windows Installer inspection. UpgradeCode is the stable agent product family.
    public static class MsiInterop
    {
        public const string UpgradeCode = "{6B3E8F0A-2D47-4C8B-9E51-7A0C3D2F9B14}";
        private const uint ErrorSuccess = 0;
        /// <summary>
        /// ERROR_MORE_DATA means the buffer was too small, and the length argument now holds the
        /// size needed.
        /// </summary>
        private const uint ErrorMoreData = 234;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(
            string upgradeCode, uint reserved, uint index, StringBuilder productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiGetProductInfo(
            string product, string property, StringBuilder value, ref uint len);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiOpenDatabase(string path, IntPtr persist, out IntPtr db);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiDatabaseOpenView(IntPtr db, string query, out IntPtr view);

        [DllImport("msi.dll")] private static extern uint MsiViewExecute(IntPtr view, IntPtr record);
        [DllImport("msi.dll")] private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordGetString(
            IntPtr record, uint field, StringBuilder value, ref uint len);

        [DllImport("msi.dll")] private static extern uint MsiCloseHandle(IntPtr handle);

        // True only when every Media row with a cabinet points to an embedded "#name"
        // cabinet that exists in _Streams; external cabinets are rejected.
        public static bool HasEmbeddedCabinets(string msiPath)
        {
            IntPtr db = IntPtr.Zero;
            try
            {
                if (MsiOpenDatabase(msiPath, IntPtr.Zero, out db) != ErrorSuccess) return false;
                List<string> media = ColumnValues(db, "SELECT `Cabinet` FROM `Media`");
                List<string> streams = ColumnValues(db, "SELECT `Name` FROM `_Streams`");
                // Either query failing gives null, and the package is rejected.
                if (media == null || streams == null) return false;
                foreach (string cab in media)
                {
                    if (cab.Length == 0) continue;            // last row may have none
                    if (cab[0] != '#') return false;          // external cabinet
                    // The '#' is stripped and the rest must equal a stream name exactly, since
                    // List.Contains is case-sensitive; for example, "#data1.cab" needs a stream
                    // named "data1.cab".
                    if (!streams.Contains(cab.Substring(1))) return false;
                }
                return true;
            }
            catch (Exception) { return false; }
            finally { if (db != IntPtr.Zero) MsiCloseHandle(db); }
        }

        private static List<string> ColumnValues(IntPtr db, string query)
        {
            IntPtr view;
            // A view that cannot be opened returns null before the try, so there is no handle to
            // close.
            if (MsiDatabaseOpenView(db, query, out view) != ErrorSuccess) return null;
            try
            {
                if (MsiViewExecute(view, IntPtr.Zero) != ErrorSuccess) return null;
                List<string> values = new List<string>();
                IntPtr record;
                while (MsiViewFetch(view, out record) == ErrorSuccess)
                {
                    try
                    {
                        uint len = 512;
                        StringBuilder sb = new StringBuilder((int)len + 1);
                        uint rc = MsiRecordGetString(record, 1, sb, ref len);
                        // On ERROR_MORE_DATA, len holds the value's length without the terminator,
                        // so the buffer is rebuilt one larger and len raised to match before
                        // retrying. A 600-character value retries with len 601.
                        if (rc == ErrorMoreData)
                        {
                            sb = new StringBuilder((int)len + 1);
                            len += 1;
                            rc = MsiRecordGetString(record, 1, sb, ref len);
                        }
                        // A failed read of any single row discards the whole column; the finally
                        // blocks still close that record and the view.
                        if (rc != ErrorSuccess) return null;
                        values.Add(sb.ToString());
                    }
                    finally { MsiCloseHandle(record); }
                }
                return values;
            }
            finally { MsiCloseHandle(view); }
        }

        // Brace-guid product code of the installed agent family, or null.
        public static string InstalledProductCode() { return InstalledProductCode(UpgradeCode); }

        public static string InstalledProductCode(string upgradeCode)
        {
            // 39 characters fit a braced GUID (38) plus its terminator. Only index 0 is read, so
            // with several related products installed the first one enumerated is returned.
            StringBuilder code = new StringBuilder(39);
            if (MsiEnumRelatedProducts(upgradeCode, 0, 0, code) != ErrorSuccess) return null;
            return code.ToString();
        }

        public static string LocalPackage(string productCode)
        {
            if (string.IsNullOrEmpty(productCode)) return null;
            // Uses the same two-pass sizing as ColumnValues, with len reporting the needed length
            // when the first call returns ERROR_MORE_DATA.
            uint len = 512;
            StringBuilder sb = new StringBuilder((int)len + 1);
            uint rc = MsiGetProductInfo(productCode, "LocalPackage", sb, ref len);
            if (rc == ErrorMoreData)
            {
                sb = new StringBuilder((int)len + 1);
                len += 1;
                rc = MsiGetProductInfo(productCode, "LocalPackage", sb, ref len);
            }
            if (rc != ErrorSuccess) return null;
            return sb.ToString();
        }
    }
}
