/*
 * Exposes the native ComConcert.dll to .NET. Each private extern binds a cdecl entry point, and
 * each public method with a trailing underscore calls it and casts the uint result to
 * ConcertErrMsg. Serial settings are passed as plain uint constants, and payment flags are passed
 * as ASCII character bytes. SerialPortSend checks its numbers and turns them into zero-padded
 * fixed-width text. It is then passed by reference to ConcertTransaction, which fills a
 * SerialPortReceive whose getters turn that text back into numbers and the response byte into
 * ConcertTxnStatus.
 */
using System;
using System.Runtime.InteropServices;

namespace com.sybeno.cli.comconcert
{
	public partial class COMConcertLibrary
	{
		#region DLL Imports

		/// <summary>
		/// Windows API that maps a DLL into the process and returns its module handle, or
		/// IntPtr.Zero on failure.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern IntPtr LoadLibrary(String dllToLoad);

		private const string _dllName = "ComConcert.dll";

		/// <summary>
		/// Cdecl has to match how the DLL exports its functions; on 32-bit x86 a mismatch leaves
		/// the stack unbalanced after each call.
		/// </summary>
		[DllImport(_dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ConcertStart")]
		private static extern uint ConcertStart(uint port, uint baudrate, uint dataBits, uint parity, uint stopBits, uint flowControl);

		public static ConcertErrMsg ConcertStart_(uint ulPort, uint ulBaudRate, uint ulByteSize, uint ulParity, uint ulStopBits, uint ulFlowControl)
		{
			uint status = ConcertStart(ulPort, ulBaudRate, ulByteSize, ulParity, ulStopBits, ulFlowControl);
			// The cast does not validate, so a code with no member, such as 12, comes back as an
			// unnamed ConcertErrMsg value.
			return (ConcertErrMsg)status;
		}

		[DllImport(_dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ConcertStop")]
		private static extern uint ConcertStop();

		public static ConcertErrMsg ConcertStop_()
		{
			uint status = ConcertStop();
			return (ConcertErrMsg)status;
		}

		[DllImport(_dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ConcertTransaction")]
		private static extern uint ConcertTransaction(ref SerialPortSend dataToSend, ref SerialPortReceive dataReceive, uint timeout);

		public static ConcertErrMsg ConcertTransaction_(ref SerialPortSend dataToSend, ref SerialPortReceive dataReceive, uint timeout)
		{
			uint status = ConcertTransaction(ref dataToSend, ref dataReceive, timeout);
			return (ConcertErrMsg)status;
		}

		[DllImport(_dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ConcertLog")]
		private static extern void ConcertLog(uint enable);

		public static void ConcertLog_(uint enable)
		{
			ConcertLog(enable);
		}

		[DllImport(_dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ConcertLog_SetPath")]
		private static extern void ConcertLog_SetPath(String filepath);

		public static void ConcertLog_SetPath_(String filepath)
		{
			ConcertLog_SetPath(filepath);
		}

		[DllImport(_dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ConcertBroadCastMode")]
		private static extern uint ConcertBroadCastMode(int enabled, [MarshalAs(UnmanagedType.LPStr)] String port);

		public static ConcertErrMsg ConcertBroadCastMode_(int enabled, String port)
		{
			uint status = ConcertBroadCastMode(enabled, port);
			return (ConcertErrMsg)status;
		}

		[DllImport(_dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ConcertCancel")]
		private static extern uint ConcertCancel();

		public static ConcertErrMsg ConcertCancel_()
		{
			uint status = ConcertCancel();
			return (ConcertErrMsg)status;
		}

		#endregion DLL Imports

		#region Serial Port Declarations

		public const uint SERIAL_BAUD_110 = 110;
		public const uint SERIAL_BAUD_300 = 300;
		public const uint SERIAL_BAUD_600 = 600;
		public const uint SERIAL_BAUD_1200 = 1200;
		public const uint SERIAL_BAUD_2400 = 2400;
		public const uint SERIAL_BAUD_4800 = 4800;
		public const uint SERIAL_BAUD_9600 = 9600;
		public const uint SERIAL_BAUD_19200 = 19200;
		public const uint SERIAL_BAUD_38400 = 38400;
		public const uint SERIAL_BAUD_57600 = 57600;
		public const uint SERIAL_BAUD_115200 = 115200;
		public const uint SERIAL_BAUD_128000 = 128000;
		public const uint SERIAL_BAUD_256000 = 256000;

		public const uint SERIAL_DATABITS_5 = 5;
		public const uint SERIAL_DATABITS_6 = 6;
		public const uint SERIAL_DATABITS_7 = 7;
		public const uint SERIAL_DATABITS_8 = 8;

		public const uint SERIAL_PARITY_NONE = 0;
		public const uint SERIAL_PARITY_ODD = 1;
		public const uint SERIAL_PARITY_EVEN = 2;
		public const uint SERIAL_PARITY_MARK = 3;
		public const uint SERIAL_PARITY_SPACE = 4;

		public const uint SERIAL_STOPBITS_1 = 0;
		public const uint SERIAL_STOPBITS_1_5 = 1;
		public const uint SERIAL_STOPBITS_2 = 2;

		public const uint SERIAL_FLOWCONTROL_NONE = 0;
		public const uint SERIAL_FLOWCONTROL_HARDWARE = 1;
		public const uint SERIAL_FLOWCONTROL_XONXOFF = 2;

		/// <summary>
		/// Protocol flags are ASCII digit bytes, so RESPONSE_DATA_PRESENT is 49 and
		/// RESPONSE_DATA_NOT_PRESENT is 48, while PAYMENT_MODE_EFT_HANDLING is the raw byte 0, not
		/// '0'.
		/// </summary>
		public const byte RESPONSE_DATA_PRESENT = (byte)'1';
		public const byte RESPONSE_DATA_NOT_PRESENT = (byte)'0';

		public const byte PAYMENT_TYPE_SALE = (byte)'0';
		public const byte PAYMENT_TYPE_REFUND = (byte)'1';

		public const byte PAYMENT_MODE_EFT_HANDLING = 0;

		public const byte RESPONSE_END_TRANSACTION = (byte)'0';
		public const byte IMMEDIATE_ANSWER = (byte)'1';

		public const byte EFT_DECIDE_AUTH = (byte)'0';
		public const byte FORCE_ONLINE = (byte)'1';

		/// <summary>
		/// Fields are laid out in declaration order, and that is the layout the native side
		/// receives, so reordering or resizing them changes the message. Each ByValTStr keeps one
		/// char for its terminator: 3 holds the 2-digit EPOS number, 9 the 8-digit amount, 4 the
		/// 3-digit currency and 11 the 10-char private data.
		/// </summary>
		public struct SerialPortSend
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
			private String eposNumber;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
			private String amount;
			private byte needResponse;
			private byte paymentMode;
			private byte paymentType;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
			private String currency;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
			private String privateData;
			private byte immediateAnswer;
			private byte forceOnline;

			/// <summary>
			/// Bool flags are stored as the ASCII bytes declared above; paymentMode and paymentType
			/// are stored unchanged.
			/// </summary>
			public SerialPortSend(int eposNumber, int amount, bool needResponse, byte paymentMode, byte paymentType, int currency, String privateData, bool immediateAnswer, bool forceOnline)
			{
				// Accepted range is 1 to 99, the most two digits can hold; out-of-range values
				// throw before any field is set.
				if (eposNumber < 1 || eposNumber > 99)
				{
					throw new ArgumentException("EPOS Number cannot be greater than 99");
				}

				// Zero is allowed and 99999999 is the largest value that fits eight digits.
				if (amount < 0 || amount > 99999999)
				{
					throw new ArgumentException("Amount cannot be greater than 99999999");
				}

				if (currency < 0 || currency > 999)
				{
					throw new ArgumentException("Currency cannot be greater than 999");
				}

				if (paymentMode < 0)
				{
					throw new ArgumentException("Payment Mode is not valid");
				}

				if (paymentType < 0)
				{
					throw new ArgumentException("Payment Type is not valid");
				}

				// A null privateData becomes ten spaces, the full width of the field.
				if (privateData == null)
				{
					privateData = "          ";
				}

				// Zero padding gives fixed widths: 7 becomes "07" and 1250 becomes "00001250".
				this.eposNumber = eposNumber.ToString().PadLeft(2, '0');
				this.amount = amount.ToString().PadLeft(8, '0');

				if (needResponse == true)
				{
					this.needResponse = RESPONSE_DATA_PRESENT;
				}
				else
				{
					this.needResponse = RESPONSE_DATA_NOT_PRESENT;
				}

				this.paymentMode = paymentMode;
				this.paymentType = paymentType;
				// Currency 5 becomes "005"; PadRight only lengthens, so private data over ten
				// chars is cut by the marshaler to fit its field.
				this.currency = currency.ToString().PadLeft(3, '0');
				this.privateData = privateData.PadRight(10);

				if (immediateAnswer == true)
				{
					this.immediateAnswer = IMMEDIATE_ANSWER;
				}
				else
				{
					this.immediateAnswer = RESPONSE_END_TRANSACTION;
				}

				if (forceOnline == true)
				{
					this.forceOnline = FORCE_ONLINE;
				}
				else
				{
					this.forceOnline = EFT_DECIDE_AUTH;
				}
			}
		}

		/// <summary>
		/// Filled by the native side of ConcertTransaction; as in SerialPortSend, field order and
		/// SizeConst values define the layout, and each text field holds one char less than its
		/// SizeConst.
		/// </summary>
		public struct SerialPortReceive
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
			public String eposNumber;
			public byte responseCode;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
			public String amount;
			public byte paymentMode;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 56)]
			public String responseData;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
			public String currency;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
			public String privateData;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2575)]
			public String option;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50000)]
			public String nonConcertData;

			/// <summary>
			/// Convert.ToInt32 parses the zero-padded text, so "07" gives 7; a null field gives 0
			/// and non-numeric text throws FormatException.
			/// </summary>
			public int getEposNumber()
			{
				return Convert.ToInt32(eposNumber);
			}

			public int getAmount()
			{
				return Convert.ToInt32(amount);
			}

			public int getCurrency()
			{
				return Convert.ToInt32(currency);
			}

			/// <summary>
			/// responseCode holds a character byte, so (byte)'0', which is 48, maps to
			/// TxnSuccessful; codes with no named member come back as unnamed values.
			/// </summary>
			public ConcertTxnStatus getTransactionStatus()
			{
				return (ConcertTxnStatus)responseCode;
			}
		}

		#endregion Serial Port Declarations
	}
}
