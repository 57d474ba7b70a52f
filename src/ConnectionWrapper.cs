/*
 * Keeps a command reachable through a GCHandle so the garbage collector won't reclaim it.
 */
namespace Obbetec.Data.GarveDex
{
	class ConnectionWrapper
	{
		public System.Runtime.InteropServices.GCHandle command;
		public ConnectionWrapper(ObbetecCommand _command)
		{
			// Alloc makes a Normal handle, so the command stays alive until Free is called.
			command = System.Runtime.InteropServices.GCHandle.Alloc(_command);
		}
	}
}
