/*
 * Builds lists and songs in memory and calls their methods directly. Only the tag and folder tests
 * read the example music through Lan.
 */
using System.IO;
using System.Linq;
using LANamp;
using Xunit;

namespace LanAmpLib.Tests
{
	/// <summary>
	/// The rules that the jobs rest on: turns, lives, the playlist's moves, a song's names and indexing one folder.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void ClientListTurnPassesToTheNextClientWhenTheCurrentOneLeavesOrTimesOut()
		{
			ClientList clients = new ClientList(2);
			foreach (string name in new[] { "a", "b", "c", "d" })
				clients.Alive("ip-" + name, "server", name, "host", "0.9.2");

			// The turn goes to a, then b. Once b leaves, the next is c. Once d leaves, the turn
			// after c wraps round to a.
			Assert.Equal("a", clients.CycleClient().Nickname);
			Assert.Equal("b", clients.NextClient.Nickname);
			clients.Gone("ip-b");
			Assert.Equal("c", clients.NextClient.Nickname);
			clients.Gone("ip-d");
			Assert.Equal("c", clients.CycleClient().Nickname);
			Assert.Equal("a", clients.NextClient.Nickname);

			// With 2 lives each, the first TimeOut leaves every client at 1. Refreshing c restores
			// its 2, so the second TimeOut drops the others at 0 and leaves c with 1.
			clients.TimeOut();
			clients.Alive("ip-c", "server", "c", "host", "0.9.2");
			clients.TimeOut();
			Assert.Equal(new[] { "c" }, clients.Items.Cast<Client>().Select(client => client.Nickname));
			Assert.Equal("c", clients.NextClient.Nickname);
			Assert.Equal(1, clients.Items.Cast<Client>().Single().Lives);

			foreach (Client client in clients.Items)
				clients.Gone(client.IPaddress);
			Assert.Equal(0, clients.Count);
		}

		[Fact]
		public void ServerListDropsAServerWhoseLivesRunOut()
		{
			// Follows the same lives trace as the client list. Two runs out and raises ServerGone,
			// while One, refreshed under a new name, keeps that name and 1 life.
			ServerList servers = new ServerList(2);
			string gone = null;
			servers.ServerGone += delegate (Server server) { gone = server.Name; };
			servers.Alive("ip-1", "One", "host", "0.9.2", "5.66");
			servers.Alive("ip-2", "Two", "host", "0.9.2", "5.66");

			servers.TimeOut();
			servers.Alive("ip-1", "One again", "host", "0.9.2", "5.66");
			servers.TimeOut();
			Assert.Equal("Two", gone);
			Assert.Equal(1, servers.Count);
			Assert.Equal("One again", servers.GetServer("ip-1").Name);
			Assert.Equal(1, servers.GetServer(0).Lives);

			foreach (Server server in servers.Items)
				servers.Gone(server.IPaddress);
			Assert.Equal(0, servers.Count);
		}

		[Fact]
		public void PlayListMovesRemovesAndTakesSongsAndKeepsTheSelectedItem()
		{
			PlayList list = new PlayList();
			MusicInfo a = Song("a"), b = Song("b"), c = Song("c"), d = Song("d");
			foreach (MusicInfo song in new[] { a, b, c, d })
				list.Add(song);

			// MoveUp(2) swaps c with b and selects c. MoveDown(0) then swaps c with a and selects
			// a.
			list.MoveUp(2);
			Assert.Equal(new[] { a, c, b, d }, list.Items.Cast<MusicInfo>());
			Assert.Same(c, list.SelectedItem);
			list.MoveDown(0);
			Assert.Equal(new[] { c, a, b, d }, list.Items.Cast<MusicInfo>());
			Assert.Same(a, list.SelectedItem);
			// At either end of the list, a move changes nothing.
			list.MoveUp(0);
			list.MoveDown(3);
			Assert.Equal(new[] { c, a, b, d }, list.Items.Cast<MusicInfo>());

			// Removing a song moves the selection to a neighbouring item: d after b is removed,
			// and a after the last item, d, goes.
			list.Remove(b);
			Assert.Same(d, list.SelectedItem);
			list.RemoveAt(2);
			Assert.Same(a, list.SelectedItem);
			Assert.Same(c, list.GetNext());
			Assert.Same(a, list.GetRandom());

			// On an empty list the selection, GetNext and GetRandom all give null.
			list.Clear();
			Assert.Null(list.SelectedItem);
			Assert.Null(list.GetNext());
			Assert.Null(list.GetRandom());
		}

		[Fact]
		public void MusicInfoNamesASongByItsTagsOrItsFileAndCrossesTheNetworkWhole()
		{
			MusicInfo song = new MusicInfo(Path.Combine(Lan.Music, "Third_Eye.mp3"));
			song.ReadTag();
			// With tags, the name is artist - title and the length is mm:ss. Without tags, the
			// name is the file name and the length is empty.
			Assert.Equal("Cold Lake - Third Eye", song.DisplayName);
			Assert.Equal("00:19", song.DisplayLength);
			Assert.Equal("", Song("Untagged.mp3").DisplayLength);
			Assert.Equal("Untagged.mp3", Song("Untagged.mp3").DisplayName);

			// WriteToStream and the reading constructor must carry the path, file name and display
			// name across unchanged.
			MemoryStream wire = new MemoryStream();
			StreamWriter writer = new StreamWriter(wire);
			song.WriteToStream(writer);
			writer.Flush();
			wire.Position = 0;
			MusicInfo received = new MusicInfo(new StreamReader(wire));
			Assert.Equal(song.Filepath, received.Filepath);
			Assert.Equal(song.Filename, received.Filename);
			Assert.Equal(song.DisplayName, received.DisplayName);
		}

		[Fact]
		public void IndexingOneFolderLeavesItsSubfoldersOut()
		{
			string folder = Lan.Folder("Second_Wind");
			Directory.Move(Lan.Folder("First_Light"), Path.Combine(folder, "sub"));
			PlayList list = new PlayList();

			// Passing false indexes only the folder's own files, so the song moved into sub is
			// left out.
			Lan.OnUi(delegate { list.IndexFolder(folder, false); });
			Assert.Equal(new[] { "Blue Harbour - Second Wind" }, list.Items.Cast<MusicInfo>().Select(song => song.DisplayName));
		}

		private static MusicInfo Song(string filename)
		{
			// Sets only the file name; no file is read.
			MusicInfo song = new MusicInfo();
			song.Filename = filename;
			return song;
		}
	}
}
