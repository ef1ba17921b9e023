/*
 * Exposes the handle-based constructor and Persist of ObjectSecurity, both protected in the base
 * class. With them a file or directory descriptor can be read from, and written back through, an
 * open handle instead of a path.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace CalteDex
{
    /// <summary>
    /// isContainer should be true for directories, so that inheritance flags on the access rules
    /// are accepted.
    /// </summary>
    internal sealed class HandleSecurity : ObjectSecurity<FileSystemRights>
    {
        public HandleSecurity(bool isContainer) : base(isContainer, ResourceType.FileObject) { }

        // Reads an existing object's descriptor through a handle.
        public HandleSecurity(bool isContainer, SafeHandle handle, AccessControlSections sections)
            : base(isContainer, ResourceType.FileObject, handle, sections)
        {
        }

        /// <summary>
        /// Writes only the requested sections, for example the owner or the access rules, to the
        /// object behind the handle.
        /// </summary>
        public void Apply(SafeHandle handle, AccessControlSections sections)
        {
            Persist(handle, sections);
        }
    }
}
