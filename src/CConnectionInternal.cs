/*
 * Owns one native connection object that lives in unmanaged memory. The constructor picks the x86
 * or x64 exports by pointer size, asks the native library how many bytes the object needs,
 * allocates that block with AllocHGlobal and runs the native constructor in place on it. Disposal
 * runs the matching native destructor, frees the block and zeroes the pointer. The public context
 * field holds the object's address and is non-zero only between construction and disposal.
 */
namespace Obbetec.Data.GarveDex
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Permissions;
	using System.Runtime.CompilerServices;
	internal class CConnectionInternal : IDisposable
	{
		/// <summary>
		/// Address of the native object; IntPtr.Zero means none exists, and FreeNative relies on
		/// that to skip teardown.
		/// </summary>
		public IntPtr context = IntPtr.Zero;
		/// <summary>
		/// Each native call has an x86 and an x64 import because the mangled export names differ by
		/// bitness; this one returns the byte count the constructor allocates.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "?get_class_size@CConnection@scdriver@@SGHXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern int CConnection_GetSize_x86();

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "?get_class_size@CConnection@scdriver@@SAHXZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern int CConnection_GetSize_x64();

		/// <summary>
		/// Native constructor called with thiscall: thisx is the freshly allocated, uninitialised
		/// block, which it initialises in place.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0CConnection@scdriver@@QAE@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CConnection_ctor_x86(IntPtr thisx);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0CConnection@scdriver@@QEAA@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CConnection_ctor_x64(IntPtr thisx);

		/// <summary>
		/// Native destructor; it only tears the object down, and FreeNative releases the memory
		/// afterwards with FreeHGlobal.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1CConnection@scdriver@@QAE@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CConnection_dtor_x86(IntPtr thisx);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1CConnection@scdriver@@QEAA@XZ", CharSet = CharSet.Auto, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
		[MethodImplAttribute(MethodImplOptions.ForwardRef)]
		private static extern void CConnection_dtor_x64(IntPtr thisx);

		public CConnectionInternal()
		{
			new ScdriverDLLDependency();
			// A 4-byte IntPtr means a 32-bit process and the x86 imports; an 8-byte IntPtr selects
			// the x64 imports.
			if (IntPtr.Size == 4)
			{
				context = System.Runtime.InteropServices.Marshal.AllocHGlobal(CConnection_GetSize_x86());
				CConnection_ctor_x86(context);
			}
			else
			{
				context = System.Runtime.InteropServices.Marshal.AllocHGlobal(CConnection_GetSize_x64());
				CConnection_ctor_x64(context);
			}
		}
		private void DisposeManaged()
		{
			FreeNative();
		}
		private void FreeNative()
		{
			// The zero check makes a second Dispose a no-op instead of running the destructor
			// twice on freed memory.
			if (context != IntPtr.Zero)
			{
				if (IntPtr.Size == 4)
				{
					CConnection_dtor_x86(context);
				}
				else
				{
					CConnection_dtor_x64(context);
				}
				// The free must follow the destructor, which still reads the object's memory.
				System.Runtime.InteropServices.Marshal.FreeHGlobal(context);
				context = IntPtr.Zero;
			}
		}
#region Dispose
//CConnectionInternal Dispose
		[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.MayCorruptInstance, System.Runtime.ConstrainedExecution.Cer.MayFail)]
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
		[PermissionSetAttribute(SecurityAction.Demand, Name="FullTrust")]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both branches end in FreeNative, and every exception thrown during teardown is
			// swallowed. HandleProcessCorruptedStateExceptions lets this catch also receive
			// corrupted-state exceptions such as access violations.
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
			Dispose(true);
			// The native object is already gone, so the finalizer pass is skipped.
			GC.SuppressFinalize(this);
		}

#endregion //Dispose
	};
}
