/*
 * Each test polls with Lan.Until, since discovery, indexing and playback run on other threads.
 * Each test ends by killing or disconnecting the clients it made. Helpers read process ids through
 * pgrep, thread names through /proc, and the playback position from the text of the server's last
 * song update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LANamp;
using LanWinAmp;
using Xunit;

namespace LanAmpLib.Tests
{
	/// <summary>
	/// One test for each job of the library, through a real server and real clients on the stubs/lan network.
	/// Job9 kills the shared server, so it runs last.
	/// </summary>
	[TestCaseOrderer("LanAmpLib.Tests.ByName", "LanAmpLib.Tests")]
	public class JobTests
	{
		[Fact]
		public void Job1_ServerPresence()
		{
			LanAmpClient client = new LanAmpClient(Lan.Owner, "0.9.2");
			Lan.Server.Name = "Renamed";
			Assert.True(Lan.Until(() => client.Servers.GetServerByName("Renamed") != null, 8));
			Server seen = client.Servers.GetServerByName("Renamed");
			Assert.Equal("0.9.2", seen.Version);
			Assert.Equal("5.66", seen.WinampVersion);
			// The host text must begin with the lower-case machine name, two spaces and an opening
			// parenthesis.
			Assert.StartsWith(Environment.MachineName.ToLower() + "  (", seen.Host);

			Lan.Server.Name = "Party";
			// Renaming back must update the same Server object in place rather than add a second
			// entry.
			Assert.True(Lan.Until(() => seen.Name == "Party" && client.Servers.Count == 1, 2));
			client.Kill();
		}

		[Fact]
		public void Job2_MusicIndex()
		{
			// Folder a holds two songs directly. Folder b holds a file with no music and, in its
			// sub folder, the third song.
			string a = Lan.Folder("Second_Wind", "Third_Eye");
			string b = Lan.Folder();
			Directory.Move(Lan.Folder("First_Light"), Path.Combine(b, "sub"));
			File.WriteAllText(Path.Combine(b, "broken.mp3"), "no music in here");

			PlayList list = new PlayList();
			int merged = 0, updates = 0;
			list.NewEntries += delegate (PlayList added) { merged++; };
			list.Updated += delegate { updates++; };
			// The two folders are joined with a semicolon. NewEntries counting up to 2 matches the
			// two folders.
			Lan.OnUi(delegate { list.IndexFolder(a + ";" + b); });

			Assert.True(Lan.Until(() => merged == 2, 10));
			// The file without music must be absent and the song from the sub folder present. The
			// expected order is alphabetical by display name, not the order of the folders.
			Assert.Equal(new[] { "Aurora Band - First Light", "Blue Harbour - Second Wind", "Cold Lake - Third Eye" },
				list.Items.Cast<MusicInfo>().Select(song => song.DisplayName));
			Assert.True(updates > 0);
		}

		[Fact]
		public void Job3_Connect()
		{
			LanAmpClient client = Lan.Connect("Alice");
			Assert.True(Lan.Until(() => Lan.Server.Clients.Count == 1, 2));
			Assert.Equal("Alice", ((Client)Lan.Server.Clients.Items[0]).Nickname);

			string later = Lan.Folder("First_Light");
			Lan.OnUi(delegate { Lan.Server.Playlist.IndexFolder(later); });
			// Songs indexed on the server after the client connected must still reach the client's
			// index list.
			Assert.True(Lan.Until(() => client.IndexList.Items.Cast<MusicInfo>().Any(song => song.Filepath.StartsWith(later)), 10));

			int listeners = Threads("TcpListener");
			// Assigning the same server again must refill the index list without leaving an extra
			// listener thread behind.
			client.ConnectedServer = client.ConnectedServer;
			Assert.True(Lan.Until(() => client.IndexList.Count == Lan.Server.Playlist.Count && Threads("TcpListener") == listeners, 2));

			bool disconnected = false;
			client.ServerDisconnected += delegate { disconnected = true; };
			// Disconnecting must raise ServerDisconnected, drop the client on the server, and
			// empty the client's index list.
			client.ConnectedServer = null;
			Assert.True(Lan.Until(() => disconnected && Lan.Server.Clients.Count == 0, 3));
			Assert.Equal(0, client.IndexList.Count);
			client.Kill();
		}

		[Fact]
		public void Job4_WhoIsOnTheLan()
		{
			LanAmpClient client = Lan.Connect("Bob");
			bool watchedChanged = false;
			string shown = null;
			client.WatchedServerChanged += delegate { watchedChanged = true; };
			client.ClientsUpdated += delegate (string server) { shown = server; };
			client.WatchedServer = client.ConnectedServer;
			Assert.True(Lan.Until(() => watchedChanged && shown == client.WatchedServer.IPaddress, 2));
			Assert.True(Lan.Until(() => client.Clients.CountOnServer(client.WatchedServer) == 1, 4));

			client.Nickname = "Bobby";
			Assert.True(Lan.Until(() => Lan.Server.Clients.GetClient(client.WatchedServer.IPaddress).Nickname == "Bobby", 2));
			Lan.Leave(client);
		}

		[Fact]
		public void Job5_Queue()
		{
			LanAmpClient client = new LanAmpClient(Lan.Owner, "0.9.2");
			MusicInfo first = new MusicInfo(Path.Combine(Lan.Music, "First_Light.mp3"));
			MusicInfo second = new MusicInfo(Path.Combine(Lan.Music, "Second_Wind.mp3"));
			client.IndexList.Add(first);
			client.IndexList.Add(second);
			int updates = 0;
			client.PlayListUpdate += delegate { updates++; };

			client.AddPlayListItem(first);
			// Inserting puts a song at the front. Queued songs leave the index list, and a removed
			// song goes back to it.
			client.InsertPlayListItem(second);
			Assert.Equal(new[] { second, first }, client.Playlist.Items.Cast<MusicInfo>());
			Assert.Equal(0, client.IndexList.Count);

			client.RemovePlayListItem(first);
			Assert.Equal(new[] { first }, client.IndexList.Items.Cast<MusicInfo>());
			Assert.Equal(new[] { second }, client.Playlist.Items.Cast<MusicInfo>());
			// One PlayListUpdate each for the add, the insert and the remove gives 3.
			Assert.True(Lan.Until(() => updates == 3, 2));
			client.Kill();
		}

		[Fact]
		public void Job6_JukeboxTurn()
		{
			LanAmpClient client = Lan.Connect("Dave");
			// Picks a song whose name does not begin the current song update, so its start can be
			// told apart.
			MusicInfo wish = client.IndexList.Items.Cast<MusicInfo>().First(song => !Lan.Playing.StartsWith(Name(song)));
			client.AddPlayListItem(wish);

			// Within 30 seconds the queued wish must be taken from the client's playlist and
			// played, and it is then back in the index list.
			Assert.True(Lan.Until(() => client.Playlist.Count == 0 && Lan.Playing.StartsWith(Name(wish)), 30));
			Assert.Contains(wish, client.IndexList.Items.Cast<MusicInfo>());
			Lan.Leave(client);
		}

		[Fact]
		public void Job6_TurnPlaysOnlyTheServersOwnSongs()
		{
			LanAmpClient client = Lan.Connect("Eve");
			MusicInfo foreign = new MusicInfo(Path.Combine(Path.GetTempPath(), "Foreign.mp3"));
			client.IndexList.Add(foreign);
			client.AddPlayListItem(foreign);

			Assert.True(Lan.Until(() => client.Playlist.Count == 0, 30));
			// The position dropping to 0 and then rising shows that a new song started. A file
			// that is not among the server's songs must not be the one played.
			Assert.True(Lan.Until(() => Position(Lan.Playing) == 0, 3));
			Assert.True(Lan.Until(() => Position(Lan.Playing) >= 1, 3));
			Assert.DoesNotContain("Foreign", Lan.Playing);
			Lan.Leave(client);
		}

		[Fact]
		public void Job7_NowPlaying()
		{
			Lan.Server.Name = "Friday night party in the big meeting room on the third floor, all welcome, bring music";
			LanAmpClient client = Lan.Connect("Fay");
			string info = null, next = null;
			int votes = -1;
			client.NewSongInfo += delegate (string songInfo) { info = songInfo; };
			client.NewNextUser += delegate (string nextUser) { next = nextUser; };
			client.NewSkipVote += delegate (int skipVote) { votes = skipVote; };

			Assert.True(Lan.Until(() => info != null && next != null && votes == 0, 3));
			// The song text must end with a newline and position / length, such as (0:07 / 3:10).
			Assert.Matches(@"\n\(\d+:\d\d / \d+:\d\d\)$", info);
			Assert.StartsWith("Fay@", next);
			string before = Lan.Playing;
			Assert.True(Lan.Until(() => Lan.Playing != before, 2));
			Lan.Server.Name = "Party";
			Lan.Leave(client);
		}

		[Fact]
		public void Job8_SkipVote()
		{
			LanAmpClient client = Lan.Connect("Gus");
			string voter = null;
			client.NewSkipVoteDone += delegate (string whoSkipvoted) { voter = whoSkipvoted; };
			// Waits until the song is 5 to 9 seconds in, so a later return to 0 can only come from
			// the skip.
			Assert.True(Lan.Until(() => Position(Lan.Playing) >= 5 && Position(Lan.Playing) <= 9, 25));

			client.SkipVote = true;
			Assert.True(Lan.Until(() => voter == "Gus", 2));
			Assert.True(Lan.Until(() => Position(Lan.Playing) == 0, 3));
			Assert.True(Lan.Until(() => Position(Lan.Playing) >= 1, 3));
			// After the skip, the client's vote and the server's vote count must both be reset.
			Assert.True(Lan.Until(() => !client.SkipVote && Lan.Server.Clients.SkipVoteCount == 0, 2));
			Lan.Leave(client);
		}

		[Fact]
		public void Job9_Winamp()
		{
			LanAmpClient client = new LanAmpClient(Lan.Owner, "0.9.2");
			Assert.True(Lan.Until(() => Lan.Server != null && client.Servers.Count == 1, 8));
			// Exactly one Winamp process must run, so the output is a single id with no line
			// break.
			string first = Winamps();
			Assert.Matches(@"^\d+$", first);

			// Killing Winamp must make the server start another one, with a different id, within 5
			// seconds.
			Process.GetProcessById(int.Parse(first)).Kill();
			Assert.True(Lan.Until(() => Winamps() != "" && Winamps() != first, 5));

			// Killing the server must end its Winamp and make the client drop the server.
			Lan.Server.Kill();
			Assert.True(Lan.Until(() => Winamps() == "" && client.Servers.Count == 0, 3));
			client.Kill();

			object crash = null;
			// Any exception left unhandled on a background thread, such as in a start waiter, is
			// recorded here.
			AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e) { crash = e.ExceptionObject; };
			string path = Environment.GetEnvironmentVariable("WINAMP_PATH");
			Environment.SetEnvironmentVariable("WINAMP_PATH", "/bin/true");
			// Runs 300 starts with /bin/true, so the program's exit meets the waiter thread in
			// many orders.
			for (int i = 0; i < 300; i++)
				new Winamp().Start();  // exits before its window appears
			Environment.SetEnvironmentVariable("WINAMP_PATH", path);
			// Until returns false only if no crash was recorded within 1 second.
			Assert.False(Lan.Until(() => crash != null, 1));
		}

		/// <summary>The ids of the running stand-in winamp processes.</summary>
		private static string Winamps()
		{
			// -x matches the exact process name. The output has one id per line and is empty when
			// no such process runs.
			ProcessStartInfo start = new ProcessStartInfo("pgrep", "-x winamp");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process pgrep = Process.Start(start);
			string ids = pgrep.StandardOutput.ReadToEnd().Trim();
			pgrep.WaitForExit();
			return ids;
		}

		/// <summary>How many threads of this process have the name.</summary>
		private static int Threads(string name)
		{
			// Each task directory's comm file holds one thread's name.
			return Directory.GetDirectories("/proc/self/task").Count(task => File.ReadAllText(task + "/comm").Trim() == name);
		}

		private static string Name(MusicInfo song)
		{
			return Path.GetFileNameWithoutExtension(song.Filename);
		}

		/// <summary>The position in seconds of a SongUpdate "song\n(m:ss / m:ss)", or -1.</summary>
		private static int Position(string songInfo)
		{
			// For "Song\n(2:05 / 3:10)" the groups are 2 and 05, giving 125. Text without the
			// pattern gives -1.
			Match time = Regex.Match(songInfo, @"\((\d+):(\d\d) /");
			return time.Success ? int.Parse(time.Groups[1].Value) * 60 + int.Parse(time.Groups[2].Value) : -1;
		}
	}
}
