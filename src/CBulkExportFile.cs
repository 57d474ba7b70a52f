/*
 * Wraps a native bulk-export object whose memory is allocated from the managed side and whose
 * constructor and destructor are run in place through P/Invoke. Every native entry point is
 * declared twice, once per DLL, and each call picks the pair member by IntPtr.Size. Construction
 * sizes and builds the native object and a 1024-byte buffer. Export streams a table to a file
 * through that object. Dispose runs the native destructor and frees both blocks, so Export is
 * meant for the span between construction and disposal.
 */
namespace Obbetec.Data.GarveDex
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Permissions;
	using System.Runtime.CompilerServices;
	/// <summary>
	/// Marshaled to native code as a function pointer that takes two int references, rowsWritten
	/// and totalRows.
	/// </summary>
	public delegate void BULK_TRANSFER_CALLBACK(ref int rowsWritten, ref int totalRows);
	internal class CBulkExportFile : IDisposable
	{
		/// <summary>
		/// Start of the unmanaged block holding the native object; reset to IntPtr.Zero once freed,
		/// which FreeNative tests so that a second release does nothing.
		/// </summary>
		private IntPtr context = IntPtr.Zero;
		/// <summary>
		/// A 1024-byte unmanaged buffer handed to the _node_exception around each native call; this
		/// object owns it and frees it in FreeNative.
		/// </summary>
		private IntPtr msg = IntPtr.Zero;
		/// <summary>
		/// ThisCall passes thisx as the instance pointer of a native member function, and
		/// ExactSpelling binds the decorated symbol name as written; the x86 and x64 declarations
		/// differ only in DLL and symbol and must be changed together.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0CBulkExportFile@scdriver@@QAE@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CBulkExportFile_ctor_x86(IntPtr thisx);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0CBulkExportFile@scdriver@@QEAA@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CBulkExportFile_ctor_x64(IntPtr thisx);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1CBulkExportFile@scdriver@@QAE@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CBulkExportFile_dtor_x86(IntPtr thisx);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1CBulkExportFile@scdriver@@QEAA@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CBulkExportFile_dtor_x64(IntPtr thisx);
                                
		/// <summary>
		/// A static size query, so it uses StdCall and takes no instance; the constructor allocates
		/// exactly this many bytes.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "?get_class_size@CBulkExportFile@scdriver@@SGHXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern int CBulkExportFile_GetSize_x86();
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "?get_class_size@CBulkExportFile@scdriver@@SAHXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern int CBulkExportFile_GetSize_x64();
                                
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Export@CBulkExportFile@scdriver@@QAEXPAVCConnection@2@PB_W11P6GXABH2@Z@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CBulkExportFile_Export_x86(IntPtr thisx, IntPtr conn, IntPtr table, IntPtr filename, IntPtr format, BULK_TRANSFER_CALLBACK callback);
                                
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Export@CBulkExportFile@scdriver@@QEAAXPEAVCConnection@2@PEB_W11P6AXAEBH2@Z@Z", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CBulkExportFile_Export_x64(IntPtr thisx, IntPtr conn, IntPtr table, IntPtr filename, IntPtr format, BULK_TRANSFER_CALLBACK callback);
                                
		public CBulkExportFile()
		{
            // The instance is created and discarded before any native entry point of this class is
            // called.
            new ScdriverDLLDependency();
			// IntPtr.Size is 4 in a 32-bit process, which selects the x86 DLL; any other size
			// takes the x64 path.
			if (IntPtr.Size == 4)
			{
				// Allocation must come before the native constructor, which builds the object
				// inside this block.
				context = System.Runtime.InteropServices.Marshal.AllocHGlobal(CBulkExportFile_GetSize_x86());
				CBulkExportFile_ctor_x86(context);
			}
			else
			{
				context = System.Runtime.InteropServices.Marshal.AllocHGlobal(CBulkExportFile_GetSize_x64());
				CBulkExportFile_ctor_x64(context);
			}
			msg = System.Runtime.InteropServices.Marshal.AllocHGlobal(1024);
		}
		private void DisposeManaged()
		{
			FreeNative();
		}
		private void FreeNative()
		{
			// The native destructor must run while its memory is still allocated, so FreeHGlobal
			// comes after it; zeroing afterwards makes repeated calls harmless.
			if (context != IntPtr.Zero)
			{
				if (IntPtr.Size == 4)
				{
					CBulkExportFile_dtor_x86(context);
				}
				else
				{
					CBulkExportFile_dtor_x64(context);
				}
				System.Runtime.InteropServices.Marshal.FreeHGlobal(context);
				context = IntPtr.Zero;
			}
			if (msg != IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(msg);
				msg = IntPtr.Zero;
			}
		}
		/// <summary>
		/// Each string becomes a native buffer held by UnicodeString and is released when the using
		/// block ends, so native code may use those pointers only during the call. The callback
		/// delegate stays reachable only through this call, so native code can rely on it only
		/// until Export returns.
		/// </summary>
		[UIPermission(SecurityAction.Demand)]
		public void Export(CConnectionInternal conn, string _table, string _filename, string _format, BULK_TRANSFER_CALLBACK callback)
		{
			using (UnicodeString stringTable = new UnicodeString(_table))
			using (UnicodeString stringFilename = new UnicodeString(_filename))
			using (UnicodeString stringFormat = new UnicodeString(_format))
			using(_node_exception e = new _node_exception(msg))
			{
				// The handler is registered on the shared buffer before the native call, and
				// end_handler runs after the call returns, inside the same using block.
				_node_exception.SetExceptionHandler(e.msg);
				if (IntPtr.Size == 4)
				{
					CBulkExportFile_Export_x86(context, conn.context, stringTable.Value, stringFilename.Value, stringFormat.Value, callback);
				}
				else
				{
					CBulkExportFile_Export_x64(context, conn.context, stringTable.Value, stringFilename.Value, stringFormat.Value, callback);
				}
				e.end_handler();
			}
		}
#region Dispose
//CBulkExport Dispose		
		[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.MayCorruptInstance, System.Runtime.ConstrainedExecution.Cer.MayFail)]
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
		[PermissionSetAttribute(SecurityAction.Demand, Name="FullTrust")]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both branches end in FreeNative. With HandleProcessCorruptedStateExceptions, the
			// empty catch also absorbs corrupted-state exceptions such as access violations in the
			// native destructor, so Dispose never throws.
			try
			{
				if (disposing)
				{
					DisposeManaged();
				}
				else
				{
					FreeNative();
				}
			}
			catch
			{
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
			// Finalization is suppressed after the native memory is released, so the runtime skips
			// it for this instance.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

#endregion //Dispose
	};
}
