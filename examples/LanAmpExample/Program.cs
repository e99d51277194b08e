/*
 * Runs either a LANamp server that indexes the given folders or a LANamp client driven by typed
 * console commands. Main checks the arguments, creates a hidden form as the owner, hooks the
 * library events to handlers that print to the console, then starts a background thread that reads
 * stdin. That thread passes each command to the form's thread with Invoke, so commands run on the
 * message loop thread. Typing quit, or reaching end of input, kills the server or client and ends
 * Application.Run.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using LANamp;

namespace LanAmpExample
{
	/// <summary>
	/// Runs a LANamp server or a LANamp client, with a hidden form as their owner.
	/// </summary>
	public class Program
	{
		#region Variables

		private const string AppVersion = "0.9.2";

		private static Form owner;
		private static LanAmpServer server;
		private static LanAmpClient client;
		private static string folders;

		#endregion

		[STAThread]
		public static int Main(string[] args)
		{
			// "server" needs exactly three arguments and "client" exactly two, so "server Party
			// C:\a;C:\b" selects server mode; any other shape prints the usage and returns 1.
			bool isServer = args.Length == 3 && args[0] == "server";
			if (!isServer && !(args.Length == 2 && args[0] == "client"))
			{
				Console.WriteLine("usage: LanAmpExample server NAME FOLDER[;FOLDER...] | client NICKNAME");
				return 1;
			}

			owner = new Form();
			// Reading Handle creates the window handle, which BeginInvoke and Invoke need even
			// though the form is never shown.
			IntPtr handle = owner.Handle;

			if (isServer)
			{
				server = new LanAmpServer(owner, args[1], AppVersion);
				server.SongUpdate += new LanAmpServer.SongUpdateEvent(server_SongUpdate);
				server.ClientsUpdated += new ClientList.UpdateEvent(server_ClientsUpdated);
				folders = args[2];
				// The folder indexing is queued and runs on the form's thread once Application.Run
				// starts pumping messages.
				owner.BeginInvoke(new MethodInvoker(IndexFolders));
			}
			else
			{
				client = new LanAmpClient(owner, AppVersion);
				client.Nickname = args[1];
				client.ServersUpdated += new ServerList.UpdateEvent(client_ServersUpdated);
				client.ClientsUpdated += new ClientList.UpdateEvent(client_ClientsUpdated);
				client.NewSongInfo += new LanAmpClient.NewSongInfoEvent(client_NewSongInfo);
				client.NewNextUser += new LanAmpClient.NewNextUserEvent(client_NewNextUser);
				client.NewSkipVote += new LanAmpClient.NewSkipVoteEvent(client_NewSkipVote);
				client.NewSkipVoteDone += new LanAmpClient.NewSkipVoteDoneEvent(client_NewSkipVoteDone);
				client.ServerDisconnected += new LanAmpClient.ServerDisconnectedEvent(client_ServerDisconnected);
			}

			Thread input = new Thread(new ThreadStart(ReadCommands));
			input.Name = "Input";
			// As a background thread, a ReadLine still blocked after Application.Exit does not
			// keep the process alive.
			input.IsBackground = true;
			input.Start();

			Application.Run();
			return 0;
		}

		private static void IndexFolders()
		{
			server.Playlist.IndexFolder(folders);
		}

		#region Commands

		private delegate void CommandEvent(string[] words);

		private static void ReadCommands()
		{
			string line;
			// Input is trimmed and split on single spaces, so "connect  2" gives an empty second
			// word, which Number rejects.
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
				owner.Invoke(new CommandEvent(Command), new object[] { line.Trim().Split(' ') });
			// Reached on "quit" or on end of input (ReadLine returns null), so both paths shut
			// down the same way.
			owner.Invoke(new MethodInvoker(Quit));
		}

		private static void Quit()
		{
			// Main sets exactly one of server or client, so the null check picks the mode.
			if (server != null)
				server.Kill();
			else
				client.Kill();
			Application.Exit();
		}

		private static void Command(string[] words)
		{
			// In server mode every command is ignored; only quit, handled by ReadCommands, has an
			// effect.
			if (server != null)
				return;

			int n;
			switch (words[0])
			{
				case "servers":
					PrintList(client.Servers.Items);
					break;
				case "connect":
					// Number prints its own message and returns -1 for a bad index, so the list is
					// only read with an index below its count.
					if ((n = Number(words, client.Servers.Count)) > -1)
						client.ConnectedServer = client.Servers.GetServer(n);
					break;
				case "disconnect":
					client.ConnectedServer = null;
					break;
				case "index":
					PrintList(client.IndexList.Items);
					break;
				case "queue":
					if ((n = Number(words, client.IndexList.Count)) > -1)
						client.AddPlayListItem((MusicInfo)client.IndexList.Items[n]);
					break;
				case "playlist":
					PrintList(client.Playlist.Items);
					break;
				case "remove":
					if ((n = Number(words, client.Playlist.Count)) > -1)
						client.RemovePlayListItem((MusicInfo)client.Playlist.Items[n]);
					break;
				case "skip":
					client.SkipVote = true;
					break;
				case "nick":
					if (words.Length > 1)
						client.Nickname = words[1];
					else
						Console.WriteLine("No nickname given");
					break;
				default:
					Console.WriteLine("commands: servers, connect N, disconnect, index, queue N, playlist, remove N, skip, nick NAME, quit");
					break;
			}
		}

		/// <summary>
		/// The number that follows the command, or -1 (and one line saying so) when there is none below count.
		/// </summary>
		private static int Number(string[] words, int count)
		{
			int number;
			// For words {"queue", "5"} and a count of 3, this prints "No entry 5: there are 3" and
			// returns -1.
			if (words.Length < 2 || !int.TryParse(words[1], out number) || number < 0 || number >= count)
			{
				Console.WriteLine("No entry " + (words.Length < 2 ? "given" : words[1]) + ": there are " + count);
				return -1;
			}
			return number;
		}

		private static void PrintList(ArrayList items)
		{
			lock (items)
			{
				for (int i = 0; i < items.Count; i++)
				{
					// Server entries print their name, host and versions; every other entry prints
					// through its ToString, numbered by the index that connect, queue and remove
					// expect.
					Server s = items[i] as Server;
					if (s != null)
						Console.WriteLine(i + ": " + s.Name + " on " + s.Host + " v" + s.Version + ", Winamp " + s.WinampVersion);
					else
						Console.WriteLine(i + ": " + items[i]);
				}
			}
		}

		#endregion

		#region Events

		private static void server_SongUpdate(string SongInfo)
		{
			// Line breaks in the song info are replaced by spaces so each update prints as one
			// line.
			Console.WriteLine("Song: " + SongInfo.Replace("\n", " "));
		}

		private static void server_ClientsUpdated(string IPaddress)
		{
			Console.WriteLine("Clients: " + server.Clients.Count);
		}

		private static void client_ServersUpdated()
		{
			Console.WriteLine("Servers: " + client.Servers.Count);
		}

		private static void client_ClientsUpdated(string IPaddress)
		{
			Console.WriteLine("Clients on " + IPaddress + ": " + client.Clients.Count);
		}

		private static void client_NewSongInfo(string NewSongInfo)
		{
			Console.WriteLine("Song: " + NewSongInfo.Replace("\n", " "));
		}

		private static void client_NewNextUser(string nextUser)
		{
			Console.WriteLine("Next to choose: " + nextUser);
		}

		private static void client_NewSkipVote(int skipVote)
		{
			Console.WriteLine("Skip votes: " + skipVote);
		}

		private static void client_NewSkipVoteDone(string whoSkipvoted)
		{
			Console.WriteLine("Skip vote by " + whoSkipvoted);
		}

		private static void client_ServerDisconnected()
		{
			Console.WriteLine("Disconnected");
		}

		#endregion
	}
}
