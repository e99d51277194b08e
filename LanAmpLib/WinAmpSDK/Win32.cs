/*
 * Declares the user32 functions, message numbers and structures used to find Winamp's window, read
 * its title and send it messages.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

// Summary:
//		The user32 declarations that Winamp's window is driven by
// 
namespace WinAmpSDK
{
	public class Win32
	{
		public const int WM_USER = 0x400;
		public const int WM_COPYDATA = 0x4A;
		public const int WM_COMMAND = 0x111;

		public struct RECT
		{
			public Int32 left;
			public Int32 top;
			public Int32 right;
			public Int32 bottom;
		}

		/// <summary>
		/// The field order and types mirror the native COPYDATASTRUCT, because the receiving window
		/// reads the data by that layout.
		/// </summary>
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public Int32 cbData;
			public IntPtr lpData;
		}

		[DllImport("user32.dll")]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, Int32 Msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// This overload passes the structure's address as lParam, as WM_COPYDATA requires.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, Int32 Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

		[DllImport("user32.dll")]
		public static extern Int32 GetWindowText(IntPtr hWnd, StringBuilder lpString, Int32 nMaxCount);
	}
}
