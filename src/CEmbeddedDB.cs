/*
 * Drives an embedded database engine through a native object that lives in memory allocated here
 * and is called via P/Invoke. Type initialization creates two dependency objects, and the
 * constructor asks both to confirm their native libraries are loaded before sizing and
 * constructing the native object and a 1024-byte buffer. Callers create a database or open one
 * in-process or shared, attach connections with Connect, and may Close or Shutdown. Each operation
 * wraps its native call in a _node_exception built on the shared buffer, and disposal closes the
 * native object and frees both blocks.
 */
namespace Obbetec.Data.GarveDex
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Permissions;
	using System.Runtime.CompilerServices;
	internal unsafe class CEmbeddedDB: IDisposable
	{
        /// <summary>
        /// Static fields are initialized once, when the type is first used and before any instance
        /// constructor runs, so every instance shares these two objects.
        /// </summary>
        static ObbetecDBDLLDependency nativeDB = new ObbetecDBDLLDependency();
        static ScdriverDLLDependency nativeClient = new ScdriverDLLDependency();

		/// <summary>
		/// Start of the unmanaged block that holds the native object; FreeNative resets it to
		/// IntPtr.Zero.
		/// </summary>
		IntPtr context = IntPtr.Zero;
		/// <summary>
		/// A 1024-byte buffer reused by the _node_exception of every call on this instance; Close
		/// needs it too, so it must outlive context.
		/// </summary>
		IntPtr msg = IntPtr.Zero;
		/// <summary>
		/// A static size query with no instance, hence StdCall; the constructor allocates this many
		/// bytes.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "?get_class_size@CEmbeddedDB@scdriver@@SGHXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern int CEmbeddedDB_GetSize_x86();
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "?get_class_size@CEmbeddedDB@scdriver@@SAHXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern int CEmbeddedDB_GetSize_x64();
                                
		/// <summary>
		/// ThisCall passes thisx as the native instance pointer; each x86/x64 pair differs only in
		/// DLL and decorated symbol, which must match exactly.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0CEmbeddedDB@scdriver@@QAE@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_ctor_x86(IntPtr thisx);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0CEmbeddedDB@scdriver@@QEAA@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_ctor_x64(IntPtr thisx);
                                
		/// <summary>
		/// Create and both open calls take the database path and the engine DLL path as native
		/// string pointers; the open variants add integer limits that are passed through unchanged.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Create@CEmbeddedDB@scdriver@@QAEXPB_W0@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Create_x86(IntPtr thisx, IntPtr path, IntPtr enginePath);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Create@CEmbeddedDB@scdriver@@QEAAXPEB_W0@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Create_x64(IntPtr thisx, IntPtr path, IntPtr enginePath);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?OpenInProcess@CEmbeddedDB@scdriver@@QAEXPB_W0HHH@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_OpenInProcess_x86(IntPtr thisx, IntPtr path, IntPtr enginePath, Int32 maxLocks, Int32 memPages, Int32 maxConn);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?OpenInProcess@CEmbeddedDB@scdriver@@QEAAXPEB_W0HHH@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_OpenInProcess_x64(IntPtr thisx, IntPtr path, IntPtr enginePath, Int32 maxLocks, Int32 memPages, Int32 maxConn);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?OpenShared@CEmbeddedDB@scdriver@@QAEXPB_W0HHHH@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_OpenShared_x86(IntPtr thisx, IntPtr path, IntPtr enginePath, Int32 maxLocks, Int32 memPages, Int32 maxConn, Int32 timeout);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?OpenShared@CEmbeddedDB@scdriver@@QEAAXPEB_W0HHHH@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_OpenShared_x64(IntPtr thisx, IntPtr path, IntPtr enginePath, Int32 maxLocks, Int32 memPages, Int32 maxConn, Int32 timeout);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Close@CEmbeddedDB@scdriver@@QAEXXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Close_x86(IntPtr thisx);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Close@CEmbeddedDB@scdriver@@QEAAXXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Close_x64(IntPtr thisx);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Shutdown@CEmbeddedDB@scdriver@@QAEXXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Shutdown_x86(IntPtr thisx);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Shutdown@CEmbeddedDB@scdriver@@QEAAXXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Shutdown_x64(IntPtr thisx);
                                
		/// <summary>
		/// Receives the native pointer of a connection object, not the managed wrapper.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Connect@CEmbeddedDB@scdriver@@QAEXPAVCConnection@2@@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Connect_x86(IntPtr thisx, IntPtr conn);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Connect@CEmbeddedDB@scdriver@@QEAAXPEAVCConnection@2@@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Connect_x64(IntPtr thisx, IntPtr conn);
                                
        public CEmbeddedDB()
        {
            // Both checks run before any native entry point of this class is called.
            nativeClient.CheckClientNativeLoaded();
            nativeDB.CheckEmbeddedNativeLoaded();

            // A 4-byte IntPtr means a 32-bit process and the x86 DLL; any other size uses x64.
            if (IntPtr.Size == 4)
            {
                // The memory is sized by the native class itself and must exist before its
                // constructor runs in place.
                context = System.Runtime.InteropServices.Marshal.AllocHGlobal(CEmbeddedDB_GetSize_x86());
                CEmbeddedDB_ctor_x86(context);
            }
            else
            {
                context = System.Runtime.InteropServices.Marshal.AllocHGlobal(CEmbeddedDB_GetSize_x64());
                CEmbeddedDB_ctor_x64(context);
            }
            msg = System.Runtime.InteropServices.Marshal.AllocHGlobal(1024);
        }

        /// <summary>
        /// Close runs its native call through a handler built on msg, so the context block is
        /// released first and msg second; reversing them would hand Close a freed buffer. Zeroing
        /// both makes a repeated call a no-op.
        /// </summary>
        void FreeNative()
        {
            if (context != IntPtr.Zero)
            {
                Close();
                System.Runtime.InteropServices.Marshal.FreeHGlobal(context);
                context = IntPtr.Zero;
            }
            if (msg != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(msg);
                msg = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

		/// <summary>
		/// The path buffer lives only for the using block, and ObbetecDBDLLDependency.DllPath is
		/// supplied as the engine path.
		/// </summary>
		public void Create(string _embPath)
		{
			using (UnicodeString stringFilepath = new UnicodeString(_embPath))
			using(_node_exception e = new _node_exception(msg))
			{
				// The handler is registered before the native call and end_handler runs after it
				// returns, the same pairing used by every method here.
				_node_exception.SetExceptionHandler(e.msg);
				if (IntPtr.Size == 4)
				{
					CEmbeddedDB_Create_x86(context, stringFilepath.Value, ObbetecDBDLLDependency.DllPath);
				}
				else
				{
					CEmbeddedDB_Create_x64(context,stringFilepath.Value, ObbetecDBDLLDependency.DllPath);
				}
				e.end_handler();
			}
		}

		/// <summary>
		/// The limits are forwarded as given: no range check is made here, so zero or negative
		/// values reach native code unchanged.
		/// </summary>
		public void OpenInProcess(string _embPath, Int32 maxLocks, Int32 memPages, Int32 maxConn)
		{
			using (UnicodeString stringFilepath = new UnicodeString(_embPath))
			using(_node_exception e = new _node_exception(msg))
			{
				_node_exception.SetExceptionHandler(e.msg);
				if (IntPtr.Size == 4)
				{
					CEmbeddedDB_OpenInProcess_x86(context, stringFilepath.Value, ObbetecDBDLLDependency.DllPath, maxLocks, memPages, maxConn);
				}
				else
				{
					CEmbeddedDB_OpenInProcess_x64(context, stringFilepath.Value, ObbetecDBDLLDependency.DllPath, maxLocks, memPages, maxConn);
				}
				e.end_handler();
			}
		}

		/// <summary>
		/// Same pattern as OpenInProcess, with timeout as the last of four integers; the argument
		/// order must match the native signature.
		/// </summary>
		public void OpenShared(string _embPath, Int32 maxLocks, Int32 memPages, Int32 maxConn, Int32 timeout)
		{
			using (UnicodeString stringFilepath = new UnicodeString(_embPath))
			using(_node_exception e = new _node_exception(msg))
			{
				_node_exception.SetExceptionHandler(e.msg);
				if (IntPtr.Size == 4)
				{
					CEmbeddedDB_OpenShared_x86(context, stringFilepath.Value, ObbetecDBDLLDependency.DllPath, maxLocks, memPages, maxConn, timeout);
				}
				else
				{
					CEmbeddedDB_OpenShared_x64(context, stringFilepath.Value, ObbetecDBDLLDependency.DllPath, maxLocks, memPages, maxConn, timeout);
				}
				e.end_handler();
			}
		}

		/// <summary>
		/// FreeNative also calls this, so it runs on every disposal that finds context non-zero, as
		/// well as on any explicit call.
		/// </summary>
		public void Close()
		{
			using(_node_exception e = new _node_exception(msg))
			{
				_node_exception.SetExceptionHandler(e.msg);
				if (IntPtr.Size == 4)
				{
					CEmbeddedDB_Close_x86(context);
				}
				else
				{
					CEmbeddedDB_Close_x64(context);
				}
				e.end_handler();
			}
		}

		/// <summary>
		/// Disposal calls Close but never this method, so anything Shutdown does happens only when
		/// a caller invokes it.
		/// </summary>
		public void Shutdown()
		{
			using(_node_exception e = new _node_exception(msg))
			{
				_node_exception.SetExceptionHandler(e.msg);
				if (IntPtr.Size == 4)
				{
					CEmbeddedDB_Shutdown_x86(context);
				}
				else
				{
					CEmbeddedDB_Shutdown_x64(context);
				}
				e.end_handler();
			}
		}

		/// <summary>
		/// Uses conn.context directly, so conn must still hold its native object; every method here
		/// likewise uses context as it stands, which assumes this instance has not been disposed.
		/// </summary>
		public void Connect(CConnectionInternal conn)
		{
			using(_node_exception e = new _node_exception(msg))
			{
				_node_exception.SetExceptionHandler(e.msg);
				if (IntPtr.Size == 4)
				{
					CEmbeddedDB_Connect_x86(context, conn.context);
				}
				else
				{
					CEmbeddedDB_Connect_x64(context, conn.context);
				}
				e.end_handler();
			}
		}
#region Dispose

		//CEmbeddedDB Dispose
		[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.MayCorruptInstance, System.Runtime.ConstrainedExecution.Cer.MayFail)]
		[PermissionSetAttribute(SecurityAction.Demand, Name="FullTrust")]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// With disposing false nothing is released, so native memory is freed only through
			// Dispose().
			if (disposing)
			{
				FreeNative();
			}
		}
	
		/**
		* Public dispose 
		* 
		* @exception (none)
		*/
		[UIPermission(SecurityAction.Demand)]
		public void Dispose()
		{
			// FreeNative has already suppressed finalization, so this second request changes
			// nothing.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

#endregion //Dispose
	
	};
}
