/*
 * Converts managed values into the forms native calls consume: a type-name string built from a
 * database type with precision and scale, and pinned GCHandles over numbers, flags and byte
 * arrays. Each converter checks the exact runtime type, normalizes the value to the native width
 * and pins it. The caller owns each returned handle and must call Free once native code no longer
 * needs its address.
 */
namespace Obbetec.Data.GarveDex
{
	using System.Diagnostics.CodeAnalysis;
	using System;
	using System.Runtime.InteropServices;
	using System.Globalization;

	public class TypeConverter
	{
		/// <summary>
		/// Private, so the class is used only through its static members.
		/// </summary>
		private TypeConverter()
		{
		}

		/// <summary>
		/// Both zero gives the bare enum name; otherwise both numbers are appended, so prec 10 and
		/// scale 2 give "Name(10,2)" and prec 5 with scale 0 gives "Name(5,0)". Enum.GetName
		/// returns null for an undefined value.
		/// </summary>
		public static string GetObbetecDBType(ObbetecDbType type, int prec, int scale)
		{
			if (prec == 0 && scale == 0)
			{
				return Enum.GetName(typeof(ObbetecDbType), type);
			}
			else
			{
				return string.Format("{0}({1},{2})", Enum.GetName(typeof(ObbetecDbType), type), prec, scale);
			}
		}
        /// <summary>
        /// value must be non-null because GetType is called on it. The match is exact, so a boxed
        /// Int32 or Byte throws ArgumentException naming parName. In the default unchecked context
        /// a UInt16 of 65535 becomes -1.
        /// </summary>
        public static GCHandle ObjectToNativeShort(object value, string parName)
        {
            Int16 _value;
            if (value.GetType() == typeof(Int16))
                _value = (Int16)value;
            else if (value.GetType() == typeof(UInt16))
                _value = (Int16)((UInt16)value);
            else
                throw new ArgumentException(string.Format("Invalid parameter:{0} type. Expected System::Int16, got {1}", parName, value.GetType().FullName));
            // Pinning boxes _value, so the handle points at a copy and native writes never reach
            // the caller's object.
            return GCHandle.Alloc(_value, GCHandleType.Pinned);
        }
        /// <summary>
        /// Same rules as the short version at 32 bits; a UInt32 of 4294967295 becomes -1.
        /// </summary>
        public static GCHandle ObjectToNativeInt(object value, string parName)
        {
            Int32 _value;
            if (value.GetType() == typeof(Int32))
                _value = (Int32)value;
            else if (value.GetType() == typeof(UInt32))
                _value = (Int32)((UInt32)value);
            else
                throw new ArgumentException(string.Format("Invalid parameter: {0} type. Expected System::Int32, got {1}", parName, value.GetType().FullName));
            return GCHandle.Alloc(_value, GCHandleType.Pinned);
        }
        /// <summary>
        /// Same as the int version at 64 bits, but the error message carries no parameter name.
        /// </summary>
        public static GCHandle ObjectToNativeBigInt(object value)
        {
            Int64 _value;
            if (value.GetType() == typeof(Int64))
                _value = (Int64)value;
            else if (value.GetType() == typeof(UInt64))
                _value = (Int64)((UInt64)value);
            else
                throw new ArgumentException(string.Format("Invalid type. Expected System::Int64, got {0}", value.GetType().FullName));
            return GCHandle.Alloc(_value, GCHandleType.Pinned);
        }
        /// <summary>
        /// A DateTime is sent as an OLE Automation date: whole days form the integer part and the
        /// time of day the fraction, so noon adds 0.5.
        /// </summary>
        public static GCHandle ObjectToNativeDouble(object value)
        {
            if (value.GetType() != typeof(Double) && value.GetType() != typeof(DateTime))
                throw new ArgumentException(string.Format("Invalid type. Expected System::Double|System::DateTime, got {0}", value.GetType().FullName));
            Double _value;
            if (value.GetType() == typeof(Double))
                _value = (Double)value;
            else
                _value = ((DateTime)value).ToOADate();
            return GCHandle.Alloc(_value, GCHandleType.Pinned);
        }
        public static GCHandle ObjectToNativeFloat(object value)
        {
            if (value.GetType() != typeof(float))
                throw new ArgumentException(string.Format("Invalid type. Expected System::Single, got {0}", value.GetType().FullName));
            float _value = (float)value;
            return GCHandle.Alloc(_value, GCHandleType.Pinned);
        }
        /// <summary>
        /// A bool is sent as a one-byte signed 1 or 0.
        /// </summary>
        public static GCHandle ObjectToNativeBoolean(object value)
        {
            if (value.GetType() != typeof(Boolean))
                throw new ArgumentException(string.Format("Invalid type. Expected System::Boolean, got {0}", value.GetType().FullName));
            sbyte _value = value.Equals(true) ? (sbyte)1 : (sbyte)0;
            return GCHandle.Alloc(_value, GCHandleType.Pinned);
        }
        /// <summary>
        /// size receives the element count before pinning, and an empty array gives 0. The array
        /// itself is pinned, not copied, so native code reads the caller's bytes.
        /// </summary>
        public static GCHandle ObjectToNativeArray(object value, ref int size)
        {
            if (value.GetType() != typeof(Byte[]))
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Convertion error. Expected System::Byte[], got {0}", value.GetType().FullName));
            byte[] _value = (byte[])value;
            size = _value.GetLength(0);
            return GCHandle.Alloc(_value, GCHandleType.Pinned);
        }
	}
}
