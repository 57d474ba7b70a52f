/*
 * Declares an empty public command class with no members.
 */
namespace Obbetec.Data.GarveDex
{
	public class ObbetecCommand
	{
	}
}
