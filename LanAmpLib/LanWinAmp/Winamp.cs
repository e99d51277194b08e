/*
 * Launches Winamp and controls it by sending window messages to a top-level window of Winamp's
 * class, which is looked up again on every call. Start runs the program, and a background thread
 * polls for that window before raising Started. The process's Exited event raises Exited unless
 * CleanUp began the shutdown. Most requests go through Send, which returns 0 when no window is
 * found, so each query has a result for that case.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WinAmpSDK;

namespace LanWinAmp
{
	/// <summary>
	/// Starts Winamp and drives its main window through the messages of Winamp's SDK.
	/// </summary>
	public class Winamp
	{
		#region Datatypes

		public delegate void StateChangeEvent();
		public event StateChangeEvent Exited;
		public event StateChangeEvent Started;

		#endregion

		#region Variables

		private const string WindowClass = "Winamp v1.x";
		private const string DefaultPath = @"C:\Program Files\Winamp\winamp.exe";

		private const int IPC_GETVERSION = 0;
		private const int IPC_PLAYFILE = 100;
		private const int IPC_DELETE = 101;
		private const int IPC_STARTPLAY = 102;
		private const int IPC_ISPLAYING = 104;
		private const int IPC_GETOUTPUTTIME = 105;
		private const int WINAMP_FADEOUT_STOP = 40147;

		private Process process;
		/// <summary>
		/// Set by CleanUp before it closes the program, so the exit it causes is not reported
		/// through Exited.
		/// </summary>
		private bool cleanedUp = false;

		#endregion

		#region Start and end

		public void Start()
		{
			string path = Environment.GetEnvironmentVariable("WINAMP_PATH");
			if (string.IsNullOrEmpty(path))
				path = DefaultPath;

			Process started = new Process();
			started.StartInfo.FileName = path;
			started.StartInfo.UseShellExecute = false;
			// Needed for the process_Exited handler to be called at all.
			started.EnableRaisingEvents = true;
			started.Exited += new EventHandler(process_Exited);
			try
			{
				started.Start();
			}
			catch (Exception e)
			{
				Console.WriteLine("ERROR: Can't start Winamp (" + path + "): " + e.Message);
				return;
			}
			process = started;

			try
			{
				// Waits at most 10 seconds. The InvalidOperationException thrown when the program
				// has no message loop or has already exited is ignored.
				started.WaitForInputIdle(10000);
			}
			catch (InvalidOperationException)
			{
			}

			Thread waiter = new Thread(new ParameterizedThreadStart(WaitForWindow));
			waiter.Name = "WinampStart";
			waiter.IsBackground = true;
			// The thread gets this run's own Process rather than the field, because process_Exited
			// sets the field to null when the program quits, possibly before the thread reads it.
			waiter.Start(started);
		}

		private void WaitForWindow(object started)
		{
			Process waitFor = (Process)started;
			do
				Thread.Sleep(250);
			while (Window == IntPtr.Zero && !waitFor.HasExited);

			if (Window != IntPtr.Zero && Started != null)
				Started();
		}

		public void Initialize()
		{
			ClearPlaylist();
		}

		private void process_Exited(object sender, EventArgs e)
		{
			process = null;
			if (!cleanedUp && Exited != null)
				Exited();
		}

		public void CleanUp()
		{
			cleanedUp = true;
			Process running = process;
			try
			{
				// When CloseMainWindow returns false, as with no main window, the process is
				// killed. If the program exits between these checks, the InvalidOperationException
				// is ignored.
				if (running != null && !running.HasExited && !running.CloseMainWindow())
					running.Kill();
			}
			catch (InvalidOperationException)
			{
			}
		}

		#endregion

		#region Properties

		public Process WinAmpProcess
		{
			get { return process; }
		}

		private IntPtr Window
		{
			get { return Win32.FindWindow(WindowClass, null); }
		}

		public string Version
		{
			get
			{
				int version = Command(IPC_GETVERSION, 0);
				if (version == 0)
					return "(unknown)";
				// For 0x5066, shifting by 12 gives 5 and the two lower nibbles give 6 and 6, so
				// the result is 5.66.
				return String.Format("{0:X}.{1:X}{2:X}", version >> 12, (version >> 4) & 0xF, version & 0xF);
			}
		}

		public bool IsNotPlayingNorPaused
		{
			get { return Window != IntPtr.Zero && Command(IPC_ISPLAYING, 0) == 0; }
		}

		public string CurrentSong
		{
			get
			{
				IntPtr window = Window;
				if (window == IntPtr.Zero)
					return "";

				StringBuilder title = new StringBuilder(512);
				Win32.GetWindowText(window, title, title.Capacity);
				string song = title.ToString();

				// For "12. Artist - Song - Winamp" the dot at index 2 follows a digit, so the text
				// from index 4 is kept. Removing the suffix then leaves "Artist - Song".
				int number = song.IndexOf(". ");
				if (number > 0 && char.IsDigit(song, number - 1))
					song = song.Substring(number + 2);
				if (song.EndsWith(" - Winamp"))
					song = song.Substring(0, song.Length - " - Winamp".Length);
				return song;
			}
		}

		public string TrackPosition
		{
			// The position arrives in milliseconds and is divided down to seconds. The length,
			// asked for with mode 1, is passed on as seconds.
			get { return ToTime(Command(IPC_GETOUTPUTTIME, 0) / 1000); }
		}

		public string TrackLength
		{
			get { return ToTime(Command(IPC_GETOUTPUTTIME, 1)); }
		}

		#endregion

		#region Commands

		public void ClearPlaylist()
		{
			Command(IPC_DELETE, 0);
		}

		public void AppendToPlayList(string file)
		{
			IntPtr window = Window;
			if (window == IntPtr.Zero)
				return;

			// The path travels as a zero-terminated string in the system default ANSI code page,
			// inside a WM_COPYDATA message whose dwData names the play-file request.
			byte[] name = Encoding.Default.GetBytes(file + "\0");
			Win32.COPYDATASTRUCT data = new Win32.COPYDATASTRUCT();
			data.dwData = (IntPtr)IPC_PLAYFILE;
			data.cbData = name.Length;
			// SendMessage returns only after the message is handled, so the unmanaged copy can be
			// freed in the finally block.
			data.lpData = Marshal.AllocHGlobal(name.Length);
			try
			{
				Marshal.Copy(name, 0, data.lpData, name.Length);
				Win32.SendMessage(window, Win32.WM_COPYDATA, IntPtr.Zero, ref data);
			}
			finally
			{
				Marshal.FreeHGlobal(data.lpData);
			}
		}

		public void Play()
		{
			Command(IPC_STARTPLAY, 0);
		}

		public void FadeOut()
		{
			Send(Win32.WM_COMMAND, WINAMP_FADEOUT_STOP, 0);
		}

		private int Command(int ipc, int data)
		{
			// The request's argument goes in wParam and the IPC id in lParam.
			return Send(Win32.WM_USER, data, ipc);
		}

		private int Send(int message, int wParam, int lParam)
		{
			IntPtr window = Window;
			if (window == IntPtr.Zero)
				return 0;
			return (int)Win32.SendMessage(window, message, (IntPtr)wParam, (IntPtr)lParam);
		}

		private static string ToTime(int seconds)
		{
			if (seconds < 0)
				return "-:--";
			// 125 seconds gives 2:05. Negative values give -:--.
			return String.Format("{0}:{1:00}", seconds / 60, seconds % 60);
		}

		#endregion
	}
}
