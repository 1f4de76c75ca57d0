/*
 * Wraps a native library that reports the current Windows user's name, SID, domain and groups, and
 * logs a user on or off. Each instance holds one native workspace handle, made in the constructor
 * and released in the finalizer, and every call passes it back to the library. Group lists come
 * back through a callback that the native side calls once per string, adding each string to a
 * managed collection passed in as a GCHandle.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using System.Text;

namespace com.obrefen.security.win
{
    public class NTSystem
    {

        private const string NTSYSTEM_PATH = "NTSystem.dll";
        /// <summary>
        /// Opaque native handle shared by every call on this instance; it is valid from
        /// construction until the finalizer deletes it.
        /// </summary>
        private readonly IntPtr workspace;
        /// <summary>
        /// Held in an instance field so the delegate stays reachable while native code calls back
        /// through it during group enumeration.
        /// </summary>
        private Unmanaged.StringEnumerationCallback addToStringCollection = new Unmanaged.StringEnumerationCallback(AddToStringCollection);

        public NTSystem()
        {
            workspace = Unmanaged.createWorkspace();
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the object.
        /// </summary>
        ~NTSystem()
        {
            Unmanaged.deleteWorkspace(workspace);
        }

        public unsafe string getName()
        {
            StringBuilder str = new StringBuilder(Unmanaged.UNLEN);
            // The buffer's capacity, 256, goes in by pointer, and the value in size after the call
            // sets how many characters are returned.
            ulong size = (ulong)str.Capacity;
            IntPtr ulenPtr = new IntPtr(&size);
            Unmanaged.getName(workspace, str, ulenPtr);
            return str.ToString(0, (int)size);
        }

        public unsafe string getUserSID()
        {
            StringBuilder str = new StringBuilder(Unmanaged.UNLEN);
            ulong size = (ulong)str.Capacity;
            IntPtr ulenPtr = new IntPtr(&size);
            Unmanaged.getUserSID(workspace, str, ulenPtr);
            return str.ToString(0, (int)size);
        }

        public unsafe string getDomain()
        {
            StringBuilder str = new StringBuilder(Unmanaged.UNLEN);
            ulong size = (ulong)str.Capacity;
            IntPtr ulenPtr = new IntPtr(&size);
            Unmanaged.getDomain(workspace, str, ulenPtr);
            return str.ToString(0, (int)size);
        }

        /// <summary>
        /// Turns the context pointer back into the StringCollection that getGroupNames or
        /// getGroupIDs passed in, then appends one UTF-16 string to it; strsRemaining is not used.
        /// </summary>
        private static void AddToStringCollection(IntPtr str, int strsRemaining, IntPtr stringCollection)
        {
            GCHandle gch = (GCHandle)stringCollection;
            StringCollection sc = (StringCollection)gch.Target;
            
            sc.Add(Marshal.PtrToStringUni(str));
        }

        public StringCollection getGroupNames()
        {
            StringCollection sc = new StringCollection();
            // The handle lets a managed object travel through native code as a plain IntPtr.
            GCHandle gch = GCHandle.Alloc(sc);
            Unmanaged.enumerateGroupNames(workspace, addToStringCollection, (IntPtr)gch);
            // Freed only after the enumeration call returns, so the callback must not run after
            // this line.
            gch.Free();

            return sc;
        }

        public StringCollection getGroupIDs()
        {
            StringCollection sc = new StringCollection();
            GCHandle gch = GCHandle.Alloc(sc);
            Unmanaged.enumerateGroupIDs(workspace, addToStringCollection, (IntPtr)gch);
            gch.Free();

            return sc;
        }

        public bool logon(string username, string domain, char[] password)
        {
            int result = Unmanaged.logon(workspace, new StringBuilder(username), new StringBuilder(domain), new StringBuilder(new string(password)));

            // A native result of 0 counts as success; any other value gives false.
            return result == 0;
        }

        public void logoff()
        {
            Unmanaged.logoff(workspace);
        }

        public class Unmanaged
        {
            /// <summary>
            /// Capacity in characters for the name, SID and domain buffers.
            /// </summary>
            public const int UNLEN = 256;

            [DllImport(NTSYSTEM_PATH)]
            public static extern IntPtr createWorkspace();

            [DllImport(NTSYSTEM_PATH)]
            public static extern void deleteWorkspace(IntPtr workspace);

            [DllImport(NTSYSTEM_PATH, CharSet = CharSet.Auto)]
            public static extern void getName(IntPtr workspace, StringBuilder charBuffer, IntPtr bufLen);

            [DllImport(NTSYSTEM_PATH, CharSet = CharSet.Auto)]
            public static extern void getUserSID(IntPtr workspace, StringBuilder charBuffer, IntPtr bufLen);

            [DllImport(NTSYSTEM_PATH, CharSet = CharSet.Auto)]
            public static extern void getDomain(IntPtr workspace, StringBuilder charBuffer, IntPtr bufLen);

            [DllImport(NTSYSTEM_PATH, CharSet = CharSet.Auto)]
            public static extern void enumerateGroupNames(IntPtr workspace, StringEnumerationCallback groupNameCallback, IntPtr callerContext);

            [DllImport(NTSYSTEM_PATH, CharSet = CharSet.Auto)]
            public static extern void enumerateGroupIDs(IntPtr workspace, StringEnumerationCallback groupNameCallback, IntPtr callerContext);

            [DllImport(NTSYSTEM_PATH, CharSet = CharSet.Auto)]
            public static extern int logon(IntPtr workspace, StringBuilder name, StringBuilder domain, StringBuilder password);

            [DllImport(NTSYSTEM_PATH, CharSet = CharSet.Auto)]
            public static extern void logoff(IntPtr workspace);

            /// <summary>
            /// Signature the native enumerators call back with, receiving a string pointer, a
            /// remaining count and the caller's context pointer.
            /// </summary>
            public delegate void StringEnumerationCallback(IntPtr str, int strsRemaining, IntPtr stringCollection);
        }
    }
}
