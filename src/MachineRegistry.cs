// SKELETON: to be written (issue 5).
using System;
namespace CalteDex
{
    public sealed class MachineRegistry : IRegistry
    {
        public void SetString(string key, string name, string value) { throw new NotImplementedException(); }
        public string GetString(string key, string name) { throw new NotImplementedException(); }
        public string[] ValueNames(string key) { throw new NotImplementedException(); }
        public void DeleteValue(string key, string name) { throw new NotImplementedException(); }
        public void SetDword(string key, string name, int value) { throw new NotImplementedException(); }
        public int? GetDword(string key, string name) { throw new NotImplementedException(); }
    }
}
