using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;


namespace GenericHid
{
	internal enum ApiCallResult
	{
		Success,
		Fail
	}

	internal sealed class Debugging
	{
		#region Interop

		//API and declarations for getting messages associated with system error numbers.
		internal const short FORMAT_MESSAGE_FROM_SYSTEM = 0x1000;

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern int FormatMessage(int dwFlags, ref long lpSource, int dwMessageId, int dwLanguageId,
			StringBuilder lpBuffer, int nSize, int Arguments);


		#endregion

		#region Utilities

		/// <summary>
		/// Reads GetLastWin32Error, so call this right after the failing API call, before any other
		/// call can overwrite the last error.
		/// </summary>
		internal string ResultOfAPICall(string functionName)
		{
			int Result = 0;
			int ErrorCode = 0;
			string msgText;

			// Create buffer to receive message text:
			StringBuilder msgBuffer = new StringBuilder(129);

			// Get API error number:
			ErrorCode = Marshal.GetLastWin32Error();

			// Get the message text that corresponds to ErrCode:
			long args = 0;
			// The buffer holds 129 characters but only 128 are offered, leaving one spare for the
			// terminator. Result is the number of characters written, and 0 if no message was
			// found.
			Result = FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, ref args, ErrorCode, 0, msgBuffer, 128, 0);
			msgText = msgBuffer.ToString();

			// Trim Function's output, remove the trailing characters.
			if (Result > 2)
			{
				// if length of string is greater than 2 then remove the trailing cr and lf
				msgText = msgText.Remove(Result - 2, 2);
			}

			//Combine the strings
			msgText = "\r\n" + functionName + "\r\nResult = " + msgText + "\r\n";

			// return the message
			return msgText;
		}

		#endregion
	}
}
