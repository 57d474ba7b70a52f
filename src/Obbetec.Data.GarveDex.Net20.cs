/*
 * Extracts the native libraries that are embedded as manifest resources into a folder under the
 * temp directory. Each copy is checked byte for byte against its resource, then either loaded or
 * recorded as a path. The native stress-test client and a native error-message channel are wrapped
 * through P/Invoke. Every native call picks its x86 or x64 entry point from IntPtr.Size.
 * StressClient first creates a ScdriverDLLDependency, so that class's static constructor has
 * loaded the library before any native call is made. Callers then call SetAttributes and Start in
 * that order; the GCHandles used by the stats callback live only from SetAttributes until Start
 * returns.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Transactions;
using System.Security;


/// <summary>
/// Helpers that unbox an object to an exact primitive type. An unbox cast needs the boxed type to
/// match exactly, so these throw InvalidCastException rather than convert. For example, UnboxInt16
/// on a boxed int 5 throws; it does not return 5.
/// </summary>
internal class Module
{
    /// <summary>
    /// FixedAddressValueType keeps this static field at one memory address for the life of the
    /// application domain.
    /// </summary>
    [FixedAddressValueType]
    internal static int fixedValue;
    internal static short UnboxInt16(object o)
    {
        return (short)o;
    }

    internal static ushort UnboxUInt16(object o)
    {
        return (ushort)o;
    }

    internal static int UnboxInt32(object o)
    {
        return (int)o;
    }

    internal static uint UnboxUInt32(object o)
    {
        return (uint)o;
    }

    internal static long UnboxInt64(object o)
    {
        return (long)o;
    }

    internal static ulong UnboxUInt64(object o)
    {
        return (ulong)o;
    }

    internal static double UnboxDouble(object o)
    {
        return (double)o;
    }

    internal static float UnboxSingle(object o)
    {
        return (float)o;
    }
}

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Owns an unmanaged ANSI copy of a managed string in HGlobal memory, so Value can be passed as
    /// a char pointer to native code. The buffer is released through Dispose.
    /// </summary>
    internal class AnsiString : IDisposable
    {
        private IntPtr pch;
        public AnsiString(string str)
        {
            // A null string maps to IntPtr.Zero, so the native callee receives a null pointer and
            // no memory is allocated or later freed.
            if (str != null)
            {
                pch = Marshal.StringToHGlobalAnsi(str);
            }
            else
            {
                pch = IntPtr.Zero;
            }
        }

        public IntPtr Value
        {
            get
            {
                return pch;
            }
        }

        private void __Dispose()
        {
            __FreeString();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Resetting pch to zero after the free makes repeated calls to this method, and therefore
        /// repeated Dispose calls, do nothing.
        /// </summary>
        private void __FreeString()
        {
            if (pch != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pch);
                pch = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Both branches release the buffer; only the disposing branch also suppresses
        /// finalization.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                __FreeString();
                GC.SuppressFinalize(this);
            }
            else
            {
                __FreeString();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Works like AnsiString but stores a UTF-16 copy, which matches the wide-string parameters of
    /// the native StressClient methods.
    /// </summary>
    internal class UnicodeString : IDisposable
    {
        private IntPtr pch;
        public UnicodeString(string str)
        {
            // Marshal.StringToHGlobalUni returns IntPtr.Zero for a null string, so a null argument
            // becomes a null native pointer and __FreeString skips it.
            pch = Marshal.StringToHGlobalUni(str);
        }

        public IntPtr Value
        {
            get
            {
                return pch;
            }
        }

        private void __Dispose()
        {
            __FreeString();
            GC.SuppressFinalize(this);
        }

        private void __FreeString()
        {
            if (pch != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pch);
                pch = IntPtr.Zero;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                __FreeString();
                GC.SuppressFinalize(this);
            }
            else
            {
                __FreeString();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Exception type used to report a native library that failed to load and error text returned
    /// by the native code. The protected constructor lets the runtime rebuild it during
    /// deserialization.
    /// </summary>
    [Serializable()]
    public class ServerException : Exception, ISerializable
    {
        protected ServerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ServerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ServerException(string message) : base(message)
        {
        }

        public ServerException()
        {
        }
    }

    /// <summary>
    /// All the work happens once, in the static constructor: it extracts the client library for the
    /// current bitness, verifies it and loads it. Instances carry no state and only give access to
    /// CheckClientNativeLoaded.
    /// </summary>
    public class ScdriverDLLDependency
    {
        /// <summary>
        /// Module handle returned by LoadLibrary; it stays zero when extraction or verification
        /// failed.
        /// </summary>
        private static IntPtr m_hdll;
        static ScdriverDLLDependency()
        {
            m_hdll = default(IntPtr);
            byte[] buffer = null;
            Stream resource;
            string dllPath;
            string dllName;
            string tempDir;
            int bytesRead;
            Stream output;
            FileSecurity security;
            FileSystemAccessRule rule;
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // The folder name includes the assembly's file version, so builds with different file
            // versions extract to separate folders and do not overwrite each other's copies.
            tempDir = Path.Combine(Path.GetTempPath(), "Obbetec.Data.GarveDex." + versionInfo.FileVersion.ToString());
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so the library's bitness
            // always matches the process.
            if (IntPtr.Size == 4)
            {
                dllName = "Obbetec.Data.GarveDexNative.x86.dll";
            }
            else
            {
                dllName = "Obbetec.Data.GarveDexNative.x64.dll";
            }

            dllPath = Path.Combine(tempDir, dllName);
            // The file is rewritten only when it is missing or differs from the resource, so a
            // copy that already matches is reused as it is.
            if (!File.Exists(dllPath) || !MatchesResource(dllPath, dllName))
            {
                resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(dllName);
                try
                {
                    // The well-known World SID is translated to the local account name, and the
                    // file is created with an access rule that gives that group read and execute
                    // rights.
                    string everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).ToString();
                    security = new FileSecurity();
                    rule = new FileSystemAccessRule(everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow);
                    security.AddAccessRule(rule);
                    output = File.Create(dllPath, 1024, FileOptions.None, security);
                    int bufferSize = 1048576;
                    buffer = new byte[bufferSize];
                    // Copies the resource in 1 MB chunks. A 2.5 MB resource takes three writes,
                    // and the fourth Read returns 0, which closes the output and ends the loop.
                    while (true)
                    {
                        bytesRead = resource.Read(buffer, 0, bufferSize);
                        if (bytesRead < 1)
                        {
                            output.Close();
                            buffer = null;
                            break;
                        }

                        output.Write(buffer, 0, bytesRead);
                    }
                }
                catch (Exception)
                {
                }

                if (resource != null)
                {
                    resource.Dispose();
                }
            }

            // The library is loaded only after a fresh comparison against the resource succeeds.
            // If extraction failed for any reason, the check fails and m_hdll stays zero.
            if (MatchesResource(dllPath, dllName))
            {
                m_hdll = LoadLibrary(dllPath);
            }
        }

        /// <summary>
        /// Returns true only when the resource exists and the file has the same length and the same
        /// bytes. For example, a 10-byte file compared with a 12-byte resource fails at the length
        /// check without reading any bytes. Any exception, such as a missing or locked file, yields
        /// false.
        /// </summary>
        private static bool MatchesResource(string path, string resourceName)
        {
            try
            {
                using (Stream expected = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                using (Stream actual = File.OpenRead(path))
                {
                    if (expected == null || expected.Length != actual.Length)
                    {
                        return false;
                    }

                    int b;
                    while ((b = expected.ReadByte()) != -1)
                    {
                        if (b != actual.ReadByte())
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the module handle, or IntPtr.Zero if Windows cannot load the file.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern IntPtr LoadLibrary(string dllFilePath);
        public ScdriverDLLDependency()
        {
        }

        /// <summary>
        /// Turns a failed load from the static constructor into a ServerException at the point
        /// where the caller checks.
        /// </summary>
        public void CheckClientNativeLoaded()
        {
            if (m_hdll == IntPtr.Zero)
            {
                throw new ServerException("Failed to load native library");
            }
        }
    }

    /// <summary>
    /// Extracts and verifies the embedded database library the same way ScdriverDLLDependency does,
    /// but does not load it. Instead it publishes the verified file path as an unmanaged UTF-16
    /// string for native code to use.
    /// </summary>
    internal class ObbetecDBDLLDependency
    {
        /// <summary>
        /// Points to an HGlobal UTF-16 copy of the extracted file's full path. It is IntPtr.Zero
        /// when the file on disk does not match the resource.
        /// </summary>
        public static IntPtr DllPath;
        static ObbetecDBDLLDependency()
        {
            DllPath = default(IntPtr);
            byte[] buffer = null;
            Stream resource;
            string dllPath;
            string dllName;
            string tempDir;
            int bytesRead;
            Stream output;
            FileSecurity security;
            FileSystemAccessRule rule;
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            tempDir = Path.Combine(Path.GetTempPath(), "Obbetec.Data.GarveDex." + versionInfo.FileVersion.ToString());
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            if (IntPtr.Size == 4)
            {
                dllName = "Obbetec.Data.ObbetecEmbeddedDBNative.x86.dll";
            }
            else
            {
                dllName = "Obbetec.Data.ObbetecEmbeddedDBNative.x64.dll";
            }

            dllPath = Path.Combine(tempDir, dllName);
            // The path buffer is allocated before extraction and released further down if
            // verification fails, so a non-zero DllPath always points to a verified file.
            DllPath = Marshal.StringToHGlobalUni(dllPath);
            if (!File.Exists(dllPath) || !MatchesResource(dllPath, dllName))
            {
                resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(dllName);
                try
                {
                    string everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).ToString();
                    security = new FileSecurity();
                    rule = new FileSystemAccessRule(everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow);
                    security.AddAccessRule(rule);
                    output = File.Create(dllPath, 1024, FileOptions.None, security);
                    int bufferSize = 1048576;
                    buffer = new byte[bufferSize];
                    while (true)
                    {
                        bytesRead = resource.Read(buffer, 0, bufferSize);
                        if (bytesRead < 1)
                        {
                            output.Close();
                            buffer = null;
                            break;
                        }

                        output.Write(buffer, 0, bytesRead);
                    }
                }
                catch (Exception)
                {
                }

                if (resource != null)
                {
                    resource.Dispose();
                }
            }

            // Freeing the buffer and zeroing the field here is what makes
            // CheckEmbeddedNativeLoaded throw later.
            if (!MatchesResource(dllPath, dllName))
            {
                Marshal.FreeHGlobal(DllPath);
                DllPath = IntPtr.Zero;
            }
        }

        private static bool MatchesResource(string path, string resourceName)
        {
            try
            {
                using (Stream expected = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                using (Stream actual = File.OpenRead(path))
                {
                    if (expected == null || expected.Length != actual.Length)
                    {
                        return false;
                    }

                    int b;
                    while ((b = expected.ReadByte()) != -1)
                    {
                        if (b != actual.ReadByte())
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern IntPtr LoadLibrary(string dllFilePath);
        public ObbetecDBDLLDependency()
        {
        }

        public void CheckEmbeddedNativeLoaded()
        {
            if (DllPath == IntPtr.Zero)
            {
                throw new ServerException("Failed to load native library");
            }
        }
    }

    /// <summary>
    /// Signature of the stats callback: the native client passes execution and error counts plus
    /// the handle it received as userData.
    /// </summary>
    public delegate void STRESS_STATS_CALLBACK(int exec_sec, int error_sec, GCHandle userData);

    /// <summary>
    /// Wraps a native client object whose memory is allocated from managed code. The native side
    /// reports the object's size, the wrapper allocates that many HGlobal bytes, and the native
    /// constructor and destructor run in place on that block.
    /// </summary>
    public class StressClient : IDisposable
    {
        private IntPtr context;
        private STRESS_STATS_CALLBACK user_callback;
        private GCHandle user_context;
        private GCHandle user_cookie;
        /// <summary>
        /// A static GCHandle keeps the single StatsCallback delegate reachable for the whole
        /// process, so the garbage collector cannot reclaim it while native code holds its function
        /// pointer.
        /// </summary>
        private static GCHandle internal_callback;
        static StressClient()
        {
            internal_callback = GCHandle.Alloc(new STRESS_STATS_CALLBACK(StressClient.StatsCallback));
        }

        public StressClient()
        {
            // Creating an instance forces the static constructor to run, which extracts and loads
            // the native library before the size and constructor calls below.
            new ScdriverDLLDependency();
            if (IntPtr.Size == 4)
            {
                // Allocates exactly the size the native side reports, then runs the native
                // constructor on that memory. Every later call passes this block as the object
                // pointer.
                context = Marshal.AllocHGlobal(StressClient_GetSize_x86());
                StressClient_ctor_x86(context);
            }
            else
            {
                context = Marshal.AllocHGlobal(StressClient_GetSize_x64());
                StressClient_ctor_x64(context);
            }
        }

        /// <summary>
        /// Each native member is declared twice, once for each library, and calls always go through
        /// an IntPtr.Size branch. P/Invoke binds an import on its first call, so only the
        /// declarations for the current bitness are ever resolved.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "??0CStressClient@scdriver@@QAE@XZ", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_ctor_x86(IntPtr thisx);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "??0CStressClient@scdriver@@QEAA@XZ", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_ctor_x64(IntPtr thisx);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "??1CStressClient@scdriver@@QAE@XZ", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_dtor_x86(IntPtr thisx);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "??1CStressClient@scdriver@@QEAA@XZ", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_dtor_x64(IntPtr thisx);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?get_class_size@CStressClient@scdriver@@SGHXZ", CallingConvention=CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern int StressClient_GetSize_x86();
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?get_class_size@CStressClient@scdriver@@SAHXZ", CallingConvention=CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern int StressClient_GetSize_x64();
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?SetAttributes@CStressClient@scdriver@@QAEXHPB_WHH0HHHP6GXHHPAX@Z1@Z", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_SetAttributes_x86(IntPtr thisx, int concurrentThreads, IntPtr server, int port, int isProcedure, IntPtr cmd, int callbackFreq, int totalQueries, int totalSeconds, STRESS_STATS_CALLBACK callback, IntPtr userData);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?SetAttributes@CStressClient@scdriver@@QEAAXHPEB_WHH0HHHP6AXHHPEAX@Z1@Z", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_SetAttributes_x64(IntPtr thisx, int concurrentThreads, IntPtr server, int port, int isProcedure, IntPtr cmd, int callbackFreq, int totalQueries, int totalSeconds, STRESS_STATS_CALLBACK callback, IntPtr userData);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?Start@CStressClient@scdriver@@QAEXXZ", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_Start_x86(IntPtr thisx);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?Start@CStressClient@scdriver@@QEAAXXZ", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_Start_x64(IntPtr thisx);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?Cancel@CStressClient@scdriver@@QAEXXZ", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_Cancel_x86(IntPtr thisx);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?Cancel@CStressClient@scdriver@@QEAAXXZ", CallingConvention=CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void StressClient_Cancel_x64(IntPtr thisx);
        /// <summary>
        /// Native code hands back the user_context handle given in SetAttributes. Its Target
        /// recovers the StressClient, and the call is forwarded to the user's delegate with
        /// user_cookie, whose Target is the caller's cookie object.
        /// </summary>
        public static void StatsCallback(int exec_sec, int error_sec, GCHandle userData)
        {
            StressClient client = (StressClient)userData.Target;
            client.user_callback(exec_sec, error_sec, client.user_cookie);
        }

        /// <summary>
        /// Stores the user callback and allocates handles for this instance and for the cookie. The
        /// instance handle travels to native code as userData, and every client shares the one
        /// static delegate. The server and command strings are UTF-16 buffers freed when the using
        /// block ends, so they are valid only during the native SetAttributes call.
        /// </summary>
        public void SetAttributes(int _concurrentThreads, string _server, int _port, int _is_procedure, string _cmd, int _callback_freq, int _total_queries, int _total_seconds, STRESS_STATS_CALLBACK _callback, object _user_cookie)
        {
            this.user_callback = _callback;
            this.user_context = GCHandle.Alloc(this);
            this.user_cookie = GCHandle.Alloc(_user_cookie);
            using (UnicodeString server = new UnicodeString(_server))
            using (UnicodeString cmd = new UnicodeString(_cmd))
            {
                // Passing the delegate held by the static handle keeps the function pointer given
                // to native code valid after this method returns.
                STRESS_STATS_CALLBACK callback = (STRESS_STATS_CALLBACK)StressClient.internal_callback.Target;
                if (IntPtr.Size == 4)
                {
                    StressClient_SetAttributes_x86(this.context, _concurrentThreads, server.Value, _port, _is_procedure, cmd.Value, _callback_freq, _total_queries, _total_seconds, callback, (IntPtr)this.user_context);
                }
                else
                {
                    StressClient_SetAttributes_x64(this.context, _concurrentThreads, server.Value, _port, _is_procedure, cmd.Value, _callback_freq, _total_queries, _total_seconds, callback, (IntPtr)this.user_context);
                }
            }
        }

        /// <summary>
        /// The handles are freed as soon as the native Start returns. StatsCallback can therefore
        /// resolve them only while Start is running, and another run needs a new SetAttributes call
        /// before Start.
        /// </summary>
        public void Start()
        {
            if (IntPtr.Size == 4)
            {
                StressClient_Start_x86(context);
            }
            else
            {
                StressClient_Start_x64(context);
            }

            if (user_context.IsAllocated)
            {
                user_context.Free();
            }

            if (user_cookie.IsAllocated)
            {
                user_cookie.Free();
            }
        }

        public void Cancel()
        {
            if (IntPtr.Size == 4)
            {
                StressClient_Cancel_x86(context);
            }
            else
            {
                StressClient_Cancel_x64(context);
            }
        }

        private void __Dispose()
        {
            __FreeContext();
        }

        /// <summary>
        /// The native destructor must run before the memory is freed, because it operates on that
        /// block. Zeroing context makes a second Dispose do nothing, and handles still held are
        /// freed only inside this branch.
        /// </summary>
        private void __FreeContext()
        {
            if (context != IntPtr.Zero)
            {
                if (IntPtr.Size == 4)
                {
                    StressClient_dtor_x86(context);
                }
                else
                {
                    StressClient_dtor_x64(context);
                }

                Marshal.FreeHGlobal(context);
                context = IntPtr.Zero;
                if (user_context.IsAllocated)
                {
                    user_context.Free();
                }

                if (user_cookie.IsAllocated)
                {
                    user_cookie.Free();
                }
            }
        }

        /// <summary>
        /// Both branches release the native object and any remaining handles in the same way.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                __FreeContext();
            }
            else
            {
                __FreeContext();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Uses a caller-supplied unmanaged buffer as a channel for error messages from native code.
    /// The constructor clears it, begin_handler registers it with the native side, and end_handler
    /// throws if native code wrote a message. The buffer belongs to the caller, and nothing here
    /// frees it.
    /// </summary>
    internal class _node_exception : IDisposable
    {
        public IntPtr msg;
        public _node_exception(IntPtr _msg)
        {
            msg = _msg;
            // Zeroing the first byte makes end_handler see an empty message unless native code
            // writes one after registration.
            Marshal.WriteByte(msg, 0);
        }

        private void __Dispose()
        {
            GC.SuppressFinalize(this);
        }

        private void __FreeString()
        {
        }

        public void begin_handler()
        {
            if (IntPtr.Size == 4)
            {
                SetExceptionHandler_x86(msg);
            }
            else
            {
                SetExceptionHandler_x64(msg);
            }
        }

        /// <summary>
        /// Only the first byte is checked. When it is non-zero, the buffer is read as a
        /// null-terminated UTF-16 string and thrown as a ServerException.
        /// </summary>
        public void end_handler()
        {
            if (Marshal.ReadByte(msg) != 0)
            {
                throw new ServerException(Marshal.PtrToStringUni(msg));
            }
        }

        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?SetExceptionHandler@@YGXPA_W@Z", CallingConvention=CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void SetExceptionHandler_x86(IntPtr p);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?SetExceptionHandler@@YAXPEA_W@Z", CallingConvention=CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern void SetExceptionHandler_x64(IntPtr p);
        /// <summary>
        /// Registers any pointer with the native side. Unlike the constructor, it does not clear
        /// the buffer first.
        /// </summary>
        public static void SetExceptionHandler(IntPtr ptr)
        {
            if (IntPtr.Size == 4)
            {
                SetExceptionHandler_x86(ptr);
            }
            else
            {
                SetExceptionHandler_x64(ptr);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
