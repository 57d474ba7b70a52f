/*
 * Tests TypeConverter's column type names and its ObjectToNative methods, which return a pinned
 * GCHandle over the native form of a value. Each test reads the pinned bytes with Marshal and
 * frees the handle.
 */
namespace Obbetec.Data.GarveDex.Tests
{
	using System;
	using System.Runtime.InteropServices;
	using Xunit;

	public class TypeConverterTests
	{
		[Fact]
		public void NamesAColumnType()
		{
			Assert.Equal("Int", TypeConverter.GetObbetecDBType(ObbetecDbType.Int, 0, 0));
			Assert.Equal("Decimal(10,2)", TypeConverter.GetObbetecDBType(ObbetecDbType.Decimal, 10, 2));
		}

		/// <summary>
		/// Freeing in finally releases the pin even when read throws.
		/// </summary>
		static T Pinned<T>(GCHandle handle, Func<IntPtr, T> read)
		{
			try
			{
				return read(handle.AddrOfPinnedObject());
			}
			finally
			{
				handle.Free();
			}
		}

		[Fact]
		public void PinsTheNativeValue()
		{
			// Unsigned values are stored bit for bit: 65534 is 0xFFFE, which reads back as Int16
			// -2, and uint.MaxValue reads back as Int32 -1.
			Assert.Equal((short)-2, Pinned(TypeConverter.ObjectToNativeShort((ushort)65534, "p"), Marshal.ReadInt16));
			Assert.Equal(-1, Pinned(TypeConverter.ObjectToNativeInt(uint.MaxValue, "p"), Marshal.ReadInt32));
			Assert.Equal(-1L, Pinned(TypeConverter.ObjectToNativeBigInt(ulong.MaxValue), Marshal.ReadInt64));
			DateTime date = new DateTime(2020, 1, 2, 12, 0, 0);
			// A DateTime is stored as an OLE Automation date double, read back through its 64-bit
			// pattern.
			Assert.Equal(date.ToOADate(), Pinned(TypeConverter.ObjectToNativeDouble(date), p => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p))));
			Assert.Equal(1.5, Pinned(TypeConverter.ObjectToNativeDouble(1.5), p => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p))));
			Assert.Equal(2.5f, Pinned(TypeConverter.ObjectToNativeFloat(2.5f), p => BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(p)), 0)));
			// A boolean is stored as a single byte, 1 or 0.
			Assert.Equal(1, Pinned(TypeConverter.ObjectToNativeBoolean(true), Marshal.ReadByte));
			Assert.Equal(0, Pinned(TypeConverter.ObjectToNativeBoolean(false), Marshal.ReadByte));
			int size = 0;
			// The array's own bytes are pinned, so offset 1 holds 7, and size is set to the
			// length, 3.
			Assert.Equal(7, Pinned(TypeConverter.ObjectToNativeArray(new byte[] { 5, 7, 9 }, ref size), p => Marshal.ReadByte(p, 1)));
			Assert.Equal(3, size);
		}

		[Fact]
		public void RefusesAWrongType()
		{
			int size = 0;
			// Each method accepts only its exact CLR type and throws ArgumentException rather than
			// converting: an int for short, a long for int, an int for bigint, a float for double,
			// and so on.
			Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeShort(1, "p"));
			Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeInt(1L, "p"));
			Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeBigInt(1));
			Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeDouble(1f));
			Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeFloat(1.0));
			Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeBoolean(1));
			Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeArray("abc", ref size));
		}
	}
}
