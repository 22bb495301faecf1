/*
 * Names the native library's status codes and the character codes of transaction outcomes; only
 * TransactionCancelled has an explicit number.
 */
namespace com.sybeno.cli.comconcert
{
	public partial class COMConcertLibrary
	{
		public enum ConcertErrMsg
		{
			None,
			CannotOpenPort,
			PortNotOpen,
			WrongParameter,
			CorruptedData,
			SendFailed,
			SendAborted,
			ReceiveFailed,
			TimeoutError,
			TransactionCancelled = 16
		}

		public enum ConcertTxnStatus
		{
			TxnSuccessful = '0',
			TxnCancelled = '6',
			TxnFailed = '7',
			RequestReceived = '9'
		}
	}
}
