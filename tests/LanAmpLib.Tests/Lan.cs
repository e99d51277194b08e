/*
 * Holds the fixtures shared by all tests: a form run on its own STA thread, which is passed to
 * every client and server, and one server created on first use. That server indexes the example
 * music and records each song update in Playing. Until supplies the polling used by the waits, and
 * ByName orders the tests of a class.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LANamp;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanAmpLib.Tests
{
	/// <summary>
	/// One owner form on a UI thread, and one LanAmpServer ("Party") playing examples/music, for all the tests.
	/// </summary>
	public static class Lan
	{
		public static readonly string Music = FindMusic(AppDomain.CurrentDomain.BaseDirectory);
		public static readonly Form Owner = StartUi();
		private static LanAmpServer server;

		/// <summary>The server's last SongUpdate.</summary>
		public static string Playing = "";

		public static LanAmpServer Server
		{
			get
			{
				// The lock makes concurrent first uses create only one server.
				lock (Owner)
				{
					if (server == null)
					{
						server = new LanAmpServer(Owner, "Party", "0.9.2");
						server.SongUpdate += delegate (string songInfo) { Playing = songInfo; };
						OnUi(delegate { server.Playlist.IndexFolder(Music); });
						Assert.True(Until(() => server.Playlist.Count == 3, 10));
					}
					return server;
				}
			}
		}

		public static void OnUi(MethodInvoker action)
		{
			Owner.Invoke(action);
		}

		public static bool Until(Func<bool> condition, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			// Checks about every 100 ms and once more after the deadline, so a condition met at
			// the last moment still counts.
			while (!condition() && DateTime.Now < end)
				Thread.Sleep(100);
			return condition();
		}

		/// <summary>A client connected to the server, holding the server's songs.</summary>
		public static LanAmpClient Connect(string nickname)
		{
			LanAmpClient client = new LanAmpClient(Owner, "0.9.2");
			client.Nickname = nickname;
			Assert.True(Until(() => Server != null && client.Servers.Count > 0, 8));
			client.ConnectedServer = client.Servers.GetServer(0);
			Assert.True(Until(() => client.IndexList.Count == Server.Playlist.Count, 2));
			return client;
		}

		public static void Leave(LanAmpClient client)
		{
			client.ConnectedServer = null;
			client.Kill();
		}

		public static string Folder(params string[] songs)
		{
			// A GUID in the name gives each call a new empty folder. Each song name gets .mp3
			// added and is copied from the example music.
			string folder = Path.Combine(Path.GetTempPath(), "lanamp-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			foreach (string song in songs)
				File.Copy(Path.Combine(Music, song + ".mp3"), Path.Combine(folder, song + ".mp3"));
			return folder;
		}

		private static string FindMusic(string dir)
		{
			// Climbs from the test binaries' folder to the first parent that contains
			// examples/music.
			while (!Directory.Exists(Path.Combine(dir, "examples", "music")))
				dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
			return Path.Combine(dir, "examples", "music");
		}

		private static Form StartUi()
		{
			Form form = null;
			ManualResetEvent ready = new ManualResetEvent(false);
			Thread ui = new Thread(delegate ()
			{
				form = new Form();
				// Reading Handle creates the window on this thread, so Invoke from other threads
				// has a target before ready is set.
				IntPtr handle = form.Handle;
				ready.Set();
				// Runs the message loop with no main form. The thread is a background thread, so
				// it does not keep the process alive.
				Application.Run();
			});
			ui.IsBackground = true;
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			ready.WaitOne();
			return form;
		}
	}

	/// <summary>Runs the tests of a class in the order of their names.</summary>
	public class ByName : ITestCaseOrderer
	{
		public System.Collections.Generic.IEnumerable<T> OrderTestCases<T>(System.Collections.Generic.IEnumerable<T> testCases) where T : ITestCase
		{
			// Sorting by method name runs Job1 through Job9 in number order.
			return testCases.OrderBy(t => t.TestMethod.Method.Name);
		}
	}
}
