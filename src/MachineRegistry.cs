/*
 * IRegistry over the local machine hive, always in its 64-bit view so that policies land where
 * 64-bit browsers read them. Keys are created on write; a missing key or value reads as null (no
 * value names for ValueNames), and deleting one that is not there does nothing.
 */
using Microsoft.Win32;

namespace CalteDex
{
    public sealed class MachineRegistry : IRegistry
    {
        private static RegistryKey Hive()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        private static object Get(string key, string name)
        {
            using (RegistryKey hive = Hive())
            using (RegistryKey k = hive.OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }

        private static void Set(string key, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey hive = Hive())
            using (RegistryKey k = hive.CreateSubKey(key))
                k.SetValue(name, value, kind);
        }

        public void SetString(string key, string name, string value) { Set(key, name, value, RegistryValueKind.String); }

        // A value of another kind is not the string asked for.
        public string GetString(string key, string name) { return Get(key, name) as string; }

        public string[] ValueNames(string key)
        {
            using (RegistryKey hive = Hive())
            using (RegistryKey k = hive.OpenSubKey(key))
                return k == null ? new string[0] : k.GetValueNames();
        }

        public void DeleteValue(string key, string name)
        {
            using (RegistryKey hive = Hive())
            using (RegistryKey k = hive.OpenSubKey(key, true))
                if (k != null) k.DeleteValue(name, false);
        }

        public void SetDword(string key, string name, int value) { Set(key, name, value, RegistryValueKind.DWord); }

        public int? GetDword(string key, string name)
        {
            object v = Get(key, name);
            return v is int ? (int)v : (int?)null;
        }
    }
}
