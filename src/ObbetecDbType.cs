/*
 * Lists nine database value types, from Short to Decimal, as an enum.
 */
namespace Obbetec.Data.GarveDex
{
	public enum ObbetecDbType
	{
		Short,
		Int,
		BigInt,
		Float,
		Double,
		DateTime,
		Boolean,
		Binary,
		Decimal
	}
}
