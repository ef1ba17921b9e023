/*
 * Holds a data-directory outcome: where something was moved aside, plus notes.
 */
using System.Collections.Generic;

namespace CalteDex
{
    public sealed class DataDirResult
    {
        public string MovedAsideTo;
        public List<string> Notes = new List<string>();
    }
}
