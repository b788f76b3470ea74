using System.Globalization;
using System.Runtime.InteropServices;

namespace NativeIO
{
    /// <summary>
    /// Represents an HRESULT value in simplified form.
    /// </summary>
    public struct HResult
    {
		/// <summary>
		/// These are HRESULT forms carrying the severity bit and facility 7, not raw Win32 codes.
		/// Compare them with GetHRForLastWin32Error, not GetLastWin32Error.
		/// </summary>
		public static readonly int ERROR_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);

		/// <remarks>
		/// https://learn.microsoft.com/en-us/windows/win32/api/ws2spi/nc-ws2spi-lpwpuqueueapc#remarks
		/// </remarks>
		public static readonly int ERROR_IO_INCOMPLETE = unchecked((int)0x800703E4);

		/// <remarks>
		/// https://learn.microsoft.com/en-us/windows/win32/api/ws2spi/nc-ws2spi-lpwpuqueueapc#remarks
		/// </remarks>
		public static readonly int ERROR_IO_PENDING = unchecked((int)0x800703E5);

		/// <summary>
		/// HRESULT facility.
		/// </summary>
		/// <remarks>
		/// https://learn.microsoft.com/en-us/windows/win32/api/winerror/nf-winerror-hresult_from_win32
		/// </remarks>
		public enum Facility
        {
			Null = 0,

			Rpc = 1,

			Dispatch = 2,

			Storage = 3,

			Itf = 4,

			/// <summary>
			/// Win32 API errors originate from this facility.  For these errors, the lower 16-bits of the value hold the actual error source.
			/// </summary>
			/// <remarks>
			/// MAKE_HRESULT(1, FACILITY_WIN32, ***)
			/// </remarks>
			Win32 = 7,

			Windows = 8,

			Control = 10,

			/// <summary>
			/// Extensible Storage Engine (previously JET).
			/// </summary>
			Ese = 3678,
		}

		readonly int _value;

        /// <summary>
        /// Create a new <see cref="HResult"/> from an integer value, as returned by Win32 APIs.
        /// </summary>
        /// <param name="value">The value to construct from.</param>
        public HResult(int value)
		{
            this._value = value;
		}

		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Exact type check: a boxed int never equals an HResult here, even though the ==
			// operators accept int.
			if (obj == null ||
				obj.GetType() != typeof(HResult))
			{
				return false;
			}

			var target = (HResult)obj;
			return this._value == target._value;
		}

		/// <summary>
		/// Make an HRESULT from its components.
		/// </summary>
		/// <param name="severe">Indicates a severe failure when <c>true</c>.</param>
		/// <param name="facility">The HRESULT facility category.</param>
		/// <param name="code">The HRESULT error code to encapsulate.</param>
		public static HResult Make(bool severe, Facility facility, int code)
		{
			// The code is OR'd in unmasked, so it must fit in 16 bits or it mixes into the
			// facility bits. Example: Make(true, Facility.Win32, 5) gives 0x80070005.
			return new HResult((severe ? int.MinValue : 0)
				| ((int)facility << 16)
				| code);
		}

		/// <summary>
		/// Extract the facility from an error code.
		/// </summary>
		/// <param name="errorCode">The error code to extract from.</param>
		public static Facility GetFacility(int errorCode)
		{
			// The shift keeps the sign bit, and the 13-bit mask drops severity and everything
			// above the facility. For example, 0x8007007A yields 7, which is Win32.
			return (Facility)((errorCode >> 16) & 0x1FFF);
		}

		/// <summary>
		/// Gets the HRESULT error code.
		/// </summary>
		public int Code
        {
            get { return GetCode(_value); }
        }

		/// <summary>
		/// Extract the Win32 error code from an HRESULT.
		/// </summary>
		public static int GetCode(int error)
        {
            // Example: 0x800703E5 gives 0x3E5.
            return error & 0xFFFF;
        }

		public override string ToString()
		{
			// Negative values print as their 32-bit two's complement, for example 0x8007007A.
			return string.Format(
				CultureInfo.InvariantCulture,
				"0x{0:X8}", _value);
		}

		public static bool operator == (HResult hrLeft, HResult hrRight)
		{
			return hrLeft._value == hrRight._value;
		}

		public static bool operator == (HResult hrLeft, int hrRight)
		{
			return hrLeft._value == hrRight;
		}

		public static bool operator == (int hrLeft, HResult hrRight)
		{
			return hrLeft == hrRight._value;
		}

		public static bool operator != (HResult hrLeft, HResult hrRight)
		{
			return !(hrLeft == hrRight);
		}

		public static bool operator != (HResult hrLeft, int hrRight)
		{
			return !(hrLeft == hrRight);
		}

		public static bool operator != (int hrLeft, HResult hrRight)
		{
			return !(hrLeft == hrRight);
		}

		/// <summary>
		/// Gets flags signifying whether an HRESULT represents a success (S_OK) value.
		/// </summary>
		public bool Succeeded
        {
            // Any non-negative value counts as success, not only zero.
            get { return this._value >= 0; }
        }

		/// <summary>
		/// Gets flags signifying whether an HRESULT represents a failure value.
		/// </summary>
		public bool Failed
        {
            get { return this._value < 0; }
        }

		/// <summary>
		/// Gets the HRESULT representing the thread's last-error code, as per
		/// https://msdn.microsoft.com/en-us/library/windows/desktop/ms679360.aspx
		/// </summary>
		public static HResult Last
        {
            // Only meaningful directly after a P/Invoke declared with SetLastError = true, before
            // another such call overwrites the saved error.
            get { return new HResult(Marshal.GetHRForLastWin32Error()); }
        }

		public static HResult FromWin32(ERROR error)
		{
			// Zero and negative values pass through unchanged. Success stays 0, and a value that
			// already has the severity bit is not wrapped twice.
			if ((int)error <= 0)
			{
				return new HResult((int)error);
			}

			// Example: error 5 becomes 0x80070005.
			return HResult.Make(true, Facility.Win32, (int)error & 0xFFFF);
		}

		/// <summary>
		/// Gets the HRESULT value as integer.
		/// </summary>
		public int Value
        {
            get { return this._value; }
        }
    }
}
