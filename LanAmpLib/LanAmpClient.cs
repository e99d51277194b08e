/*
 * Runs one LANamp peer on the local network. It broadcasts UDP presence messages on port 8642 and
 * listens on the same port for announcements from other clients and servers, feeding them into
 * ClientList and ServerList. A 3-second timer expires stale entries and re-announces this peer.
 * Setting ConnectedServer opens a TCP link to a server and starts a listener thread. That thread
 * fills the index list and answers the server's requests for the next song from the local play
 * list. Events raised on the listener threads or the timer thread are posted to the owner
 * Control's UI thread with BeginInvoke whenever InvokeRequired is true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Timers;
using System.IO;
using System.Threading;

namespace LANamp
{
	public class LanAmpClient
	{
		#region constructor, destructor, kill()

		public LanAmpClient(Control Owner, string AppVersion)
		{
			owner = Owner;
			// Listens on every local interface at port 8642, the same port used for broadcasts and
			// for the TCP connection to a server.
			localIP = new IPEndPoint(IPAddress.Any, 8642);
			clients = new ClientList(5);
			servers = new ServerList(5);
			indexList = new PlayList();
			playList = new PlayList();
			playList.Updated += new PlayList.UpdatedEvent(playList_Updated);

			clients.Updated += new ClientList.UpdateEvent(clients_Updated);
			servers.Updated += new ServerList.UpdateEvent(servers_Updated);
			servers.ServerGone += new ServerList.ServerGoneEvent(servers_ServerGone);

			receiver = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
			// A bind failure is only logged; receiver then stays unbound, so no UDP listener
			// thread is started below, but broadcasts can still be sent.
			try
			{
				receiver.Bind(localIP);
			}
			catch (Exception e)
			{
				Console.Out.WriteLine("ERROR: Can't bind to local socket; original error follows:\n" + e.ToString());
			}
			sendIP = new IPEndPoint(IPAddress.Broadcast, 8642);
			// The peer starts with its server set to "<lobby>", the marker used throughout for
			// "not connected to any server".
			self = new Client(Client.ToIP(localIP), "<lobby>", Environment.UserName, Environment.MachineName, AppVersion, 99);

			// UTF-16 is used for every UDP and TCP payload, so both ends must decode with the same
			// encoding.
			enc = Encoding.Unicode;
			sender = new UdpClient();
			// Elapsed fires on a thread-pool thread every 3000 ms; TimeOut relies on the list
			// classes and the BeginInvoke paths to cope with that.
			aliveTimer = new System.Timers.Timer(3000);
			aliveTimer.Elapsed += new ElapsedEventHandler(TimeOut);
			aliveTimer.Start();

			if (receiver.IsBound)
			{
				udplistener = new Thread(new ThreadStart(ReceiveLoop));
				udplistener.Name = "UdpListener";
				udplistener.IsBackground = true;
				udplistener.Start();
			}
		}

		~LanAmpClient()
		{
			ClientsUpdated = null;
		}

		/// <summary>
		/// Stops the timer and broadcasts a goodbye only when the UDP listener thread was created,
		/// i.e. when the bind succeeded; it does not close the TCP connection.
		/// </summary>
		public void Kill()
		{
			if (udplistener != null)
			{
				aliveTimer.Stop();
				TellGone();
			}
		}

		#endregion constructor...

		#region EventDelegates

		public delegate void ServerDisconnectedEvent();
		public event ServerDisconnectedEvent ServerDisconnected;

		public event ClientList.UpdateEvent ClientsUpdated;
		public event ServerList.UpdateEvent ServersUpdated;
		public event WatchedServerChangedEvent WatchedServerChanged;
		public delegate void WatchedServerChangedEvent();

		public event NewSongInfoEvent NewSongInfo;
		public delegate void NewSongInfoEvent(string NewSongInfo);

		public event NewNextUserEvent NewNextUser;
		public delegate void NewNextUserEvent(string nextUser);

		public event NewSkipVoteEvent NewSkipVote;
		public delegate void NewSkipVoteEvent(int skipVote);

		public event NewSkipVoteDoneEvent NewSkipVoteDone;
		public delegate void NewSkipVoteDoneEvent(string whoSkipvoted);

		public event PlayListUpdateEvent PlayListUpdate;
		public delegate void PlayListUpdateEvent();

		public event Transmission Rx, Tx;
		public delegate void Transmission();

		#endregion

		#region properties

		/// <summary>
		/// The server whose members the UI is viewing, independent of the server this peer is
		/// connected to.
		/// </summary>
		public Server WatchedServer
		{
			get { return watchedserver; }
			set
			{
				if (watchedserver != value)
				{
					watchedserver = value;
					ampclient_WatchedServerChanged();
					// Raises ClientsUpdated with the watched server's IP, or "<lobby>" when
					// cleared, so listeners can refresh the member list for that group.
					clients_Updated(watchedserver != null ? watchedserver.IPaddress : "<lobby>");
				}
			}
		}

		public Server ConnectedServer
		{
			get { return connectedserver; }

			set
			{
				// On a failed TCP connect the setter returns early and connectedserver keeps its
				// previous value.
				if (value != null)
				{
					if (TcpConnect(value.IPaddress))
					{
						indexList.Clear();
						playList.Clear();
						connectedserver = value;
						self.Server = value.IPaddress;
						self.SkipVote = false;
						TellAlive();
						// A thread started for an earlier connection exits on its own, because its
						// loop stops once tcpclient no longer equals the client it captured.
						tcplistener = new Thread(new ThreadStart(this.TcpReceiveTransmission));
						tcplistener.Name = "TcpListener";
						tcplistener.IsBackground = true;
						tcplistener.Start();
					}
					else
						return;
				}

				// Clearing the connection broadcasts BYEBYE and then ANNOUNCE with "<lobby>", so
				// peers see this client move back to the lobby; setting null while not connected
				// does nothing.
				if (value == null && connectedserver != null)
				{
					if (tcpclient != null)
					{
						if (tcpclient.Client != null && tcpclient.Client.Connected)
							tcpclient.Client.Disconnect(false);
						tcpclient.Close();
						tcpclient = null;
					}
					TellGone();
					indexList.Clear();
					playList.Clear();
					self.SkipVote = false;
					connectedserver = null;
					self.Server = "<lobby>";
					TellAlive();
					if (ServerDisconnected != null)
					{
						if (owner.InvokeRequired)
							owner.BeginInvoke(ServerDisconnected);
						else
							ServerDisconnected();
					}

				}
			}
		}

		//Connect to the server by TCP/IP to allow for authentication and OOB for uploads, etc.
		private bool TcpConnect(string IPaddress)
		{
			// disconnect if already connected
			if (tcpclient != null && tcpclient.Connected)
			{
				tcpclient.Client.Close();
				tcpclient.Close();
			}

			tcpclient = new TcpClient();
			// attempt the TCP connection
			try
			{
				// Any exception from Connect, such as a refused connection or an unresolvable
				// address, is reported to ConnectedServer as failure.
				tcpclient.Connect(IPaddress, 8642);
			}
			catch
			{
				return false;
			}
			if (tcpclient.Connected)
			{
				// TCP successfully connected, announce intended turf
				SendFullTCPMessage("LANamp-CONNECT");
			}
			return true;
		}

		public bool ServerConnected
		{
			get { return connectedserver != null; }
		}

		public ClientList Clients { get { return clients; } }
		public ServerList Servers { get { return servers; } }

		#endregion

		#region Announcements and LANamp Nudges

		//housekeeping
		private void TimeOut(Object source, ElapsedEventArgs e)
		{
			// Expiry and re-announcement happen on the same tick, so this peer's own presence is
			// refreshed every 3 seconds.
			clients.TimeOut();
			servers.TimeOut();
			TellAlive();
		}

		//Announcements and LANamp Nudges
		private void TellAlive()
		{
			SendFullMessage("LANamp-ANNOUNCE");
		}

		private void TellGone()
		{
			SendMessage("LANamp-BYEBYE");
		}

		private void TellSkipVote()
		{
			SendMessage("LANamp-SKIPVOTE");
		}

		public bool SkipVote
		{
			get { return self.SkipVote; }
			set
			{
				// A skip vote can only be switched on here, and only once; false is ignored, and
				// the flag is reset by the server's LANamp-CLEARSKIPVOTE or on connect and
				// disconnect.
				if (value && !self.SkipVote)
				{
					self.SkipVote = value;
					TellSkipVote();
				}
			}
		}

		// TCP
		public void SendTCPMessage(string message, string[] messageData)
		{
			// The wire format is the command, a newline, then the data fields joined by NUL; for
			// example ("X", ["a","b"]) becomes "X\na\0b".
			string sendstring = message + '\n' + String.Join("\0", messageData);
			byte[] bytearray = enc.GetBytes(sendstring);
			SendSignal();
			try
			{
				tcpclient.Client.Send(bytearray);
			}
			catch
			{
				Console.WriteLine("TCP/IP socket down");
				// Any send failure, including having no tcpclient, drops the connection through
				// the ConnectedServer setter, which also re-announces this peer in the lobby.
				this.ConnectedServer = null;
			}
		}
		public void SendFullTCPMessage(string message)
		{
			// The fields are command, server IP or "<lobby>", nickname, hostname and version, all
			// NUL-separated; ReceiveLoop reads LANamp-ANNOUNCE in this same order as data[1] to
			// data[4].
			string sendstring = message + '\0' + self.Server + '\0' + self.Nickname + '\0' + self.Hostname + '\0' + self.Version;
			byte[] bytearray = enc.GetBytes(sendstring);
			SendSignal();
			try
			{
				tcpclient.Client.Send(bytearray);
			}
			catch
			{
				Console.WriteLine("TCP/IP socket down");
				this.ConnectedServer = null;
			}
		}

		// UDP
		public void SendMessage(string message)
		{
			// The trailing NUL is trimmed by the receiver before splitting, so a bare command
			// arrives as a one-element array.
			string sendstring = message + '\0';
			byte[] bytearray = enc.GetBytes(sendstring);
			SendSignal();
			try
			{
				// Sends to the broadcast address on port 8642; failures are only logged, and the
				// message is not retried until the next timer tick.
				sender.Send(bytearray, bytearray.Length, sendIP);
			}
			catch
			{
				Console.WriteLine("No network available to send broadcasts over");

			}
		}
		public void SendFullMessage(string message)
		{
			string sendstring = message + '\0' + self.Server + '\0' + self.Nickname + '\0' + self.Hostname + '\0' + self.Version;
			byte[] bytearray = enc.GetBytes(sendstring);
			SendSignal();
			try
			{
				sender.Send(bytearray, bytearray.Length, sendIP);
			}
			catch
			{
				Console.WriteLine("No network available to send broadcasts over");
			}
		}



		#endregion

		#region Sockets & Network

		/// <summary>
		/// Triggers a local event to signal outgoing activity.
		/// </summary>
		private void SendSignal()
		{
			// Tx handlers run on the UI thread when this is called from the timer or a listener
			// thread.
			if (Tx != null)
			{
				if (owner.InvokeRequired)
					owner.BeginInvoke(Tx);
				else
					Tx();
			}
		}
		private void ReceiveSignal()
		{
			if (Rx != null)
			{
				if (owner.InvokeRequired)
					owner.BeginInvoke(Rx);
				else
					Rx();
			}
		}

		/// <summary>
		/// The method for async thread looping listening for TCP traffic from the server.
		/// </summary>
		private void TcpReceiveTransmission()
		{
			// Captures the client current at thread start; the loop compares against it so that it
			// ends when a new connection replaces tcpclient or a disconnect clears it.
			TcpClient connection = tcpclient;
			StreamReader tcpstream = new StreamReader(connection.GetStream());
			StreamWriter tcpsend = new StreamWriter(connection.GetStream());
			while (tcplistener.IsAlive && tcpclient == connection)
			{
				// Exceptions during a read or reply are swallowed and the loop keeps polling until
				// tcpclient changes.
				try
				{
					// Reads only when bytes are waiting on the socket or already buffered in the
					// reader; otherwise it polls every 10 ms.
					if (connection.Client != null && (connection.Available > 0 || tcpstream.Peek() > -1))
					{
						ReceiveSignal();
						string tcpdata = tcpstream.ReadLine();
						switch (tcpdata)
						{
							case "LANamp-PLAYLISTRESET":
								indexList.Clear();
								break;
							case "LANamp-PLAYLISTSORT":
								indexList.Sort();
								break;
							case "LANamp-SKIPVOTED":
								String whoSkipvoted = tcpstream.ReadLine();
								// The voter's name follows on the next line; BeginInvoke is used
								// directly because this code always runs on the listener thread.
								Object[] param = { whoSkipvoted.Clone() };
								if (NewSkipVoteDone != null)
									owner.BeginInvoke(NewSkipVoteDone, param);
								break;
							case "LANamp-PLAYLISTITEM":
								// MusicInfo reads its own fields from the stream, so it must
								// consume exactly the lines the server sent for one item.
								MusicInfo newMInfo = new MusicInfo(tcpstream);
								indexList.Add(newMInfo);
								break;
							case "LANamp-GETNEXT":
								// When the play list is empty, an empty MusicInfo is still sent,
								// so the server always gets a LANamp-SETNEXT reply.
								MusicInfo minfo = playList.GetNext();
								if (minfo == null)
									minfo = new MusicInfo();
								tcpsend.WriteLine("LANamp-SETNEXT");
								minfo.WriteToStream(tcpsend);
								tcpsend.Flush();
								// Only a real song, one with a non-empty DisplayName, is added
								// back to the index list, which is then re-sorted.
								if (minfo.DisplayName != "")
								{
									indexList.Add(minfo);
									indexList.Sort();
								}
								break;
							case "LANamp-CLEARSKIPVOTE":
								self.SkipVote = false;
								break;
						}
						tcpsend.Flush();
					}
					else
						Thread.Sleep(10);
				}
				catch
				{
				}
			}
			tcpstream = null;
			tcpsend = null;
		}

		/// <summary>
		/// The method for the async thread that is continually receiving packets from the UDP port we're bound to
		/// </summary>
		public void ReceiveLoop()
		{
			try
			{
				byte[] bytes;
				string recievedString;
				int skipvote = 0;
				EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
				// Polls the socket rather than blocking, sleeping 10 ms when nothing is queued.
				while (udplistener.IsAlive && receiver.IsBound)
				{
					if (receiver.Available > 0)
					{
						bytes = new byte[receiver.Available];
						// remoteEndPoint is overwritten with the sender's address, which the
						// client and server lists use as the key.
						receiver.ReceiveFrom(bytes, ref remoteEndPoint);

						ReceiveSignal();
						recievedString = enc.GetString(bytes).TrimEnd('\0');
						string[] data = recievedString.Split('\0');
						string version;
						string winampversion;
						string clientname;
						string clienthostname;
						string clientserver;
						Server server;
						switch (data[0])
						{
							case "LANamp-ANNOUNCE":
								// Packets without at least a server field are skipped; fields
								// missing at the end fall back to the defaults below.
								if (data.Length < 2)
									continue;
								version = (data.Length > 4) ? data[4].Trim() : "(unknown)";
								clienthostname = (data.Length > 3) ? data[3].Trim() : "";
								clientname = (data.Length > 2) ? data[2].Trim() : "(anonymous)";
								clientserver = data[1].Trim();
								Console.WriteLine("Alive: " + clientname + "@" + clienthostname + " (" + remoteEndPoint.ToString() + ") v" + version + " / " + clientserver);
								clients.Alive(remoteEndPoint, clientserver, clientname, clienthostname, version);
								break;
							case "LANamp-SERVERONLINE":
								if (data.Length < 2)
									continue;
								// Server fields are name, hostname, version and player version, in
								// positions 1 to 4.
								winampversion = (data.Length > 4) ? data[4].Trim() : "(unknown)";
								version = (data.Length > 3) ? data[3].Trim() : "(unknown)";
								clienthostname = (data.Length > 2) ? data[2].Trim() : "";
								clientserver = data[1].Trim();
								Console.WriteLine("ServerAlive: " + clientserver + "@" + clienthostname + " (" + remoteEndPoint.ToString() + ") v" + version + "-" + winampversion);
								servers.Alive(remoteEndPoint, clientserver, clienthostname, version, winampversion);
								break;
							case "LANamp-BYEBYE":
								Client c = clients.GetClient(remoteEndPoint);
								if (c != null)
									Console.WriteLine("Gone: " + c.Nickname + "@" + c.Host + " / " + c.Server);
								clients.Gone(remoteEndPoint);
								break;
							case "LANamp-SERVEROFFLINE":
								server = servers.GetServer(remoteEndPoint);
								if (server != null)
									Console.WriteLine("ServerOff: " + server.Name + "@" + server.Host);
								servers.Gone(remoteEndPoint);
								break;
							case "LANamp-SERVERUPDATE":
								// Song updates from any other server are ignored, including all of
								// them while this peer sits in the lobby.
								if (ConnectedServer == null || Client.ToIP(remoteEndPoint) != ConnectedServer.IPaddress)
									continue;  // only listen for UDP updates from the server we're connected to
								if (data.Length < 3)
									continue;
								// Field 6 is the skip-vote count; if it is missing or not an
								// integer, the count becomes 0.
								if (data.Length <= 6 || !int.TryParse(data[6].Trim(), out skipvote))
									skipvote = 0;
								string nextuser = (data.Length > 5) ? data[5].Trim() : "(unknown)";
								string songtime = (data.Length > 4) ? data[4].Trim() : "(unknown)";
								string files = (data.Length > 3) ? data[3].Trim() : "(unknown)";
								string songname = (data.Length > 2) ? data[2].Trim() : "";
								// Example: song "Artist - Title", files "12" and time "3:05"
								// become "Artist\nTitle\n(12 / 3:05)".
								newSongInfo(songname.Replace(" - ", "\n") + "\n" + "(" + files + " / " + songtime + ")");
								newSkipVote(skipvote);
								newNextUser(nextuser);
								break;
						}
					}
					else
						System.Threading.Thread.Sleep(10);
				}
			}
			catch (ThreadAbortException) { }

		}

		#endregion

		#region UserName and PlayList

		public string Nickname
		{
			get { return self.Nickname; }
			// Renaming is announced immediately instead of waiting for the next timer tick.
			set { self.Nickname = value; TellAlive(); }
		}

		public PlayList Playlist { get { return playList; } }
		public PlayList IndexList { get { return indexList; } }

		/// <summary>
		/// Send the new song over to the main window so that the label can be updated
		/// </summary>
		/// <param name="songinfo"></param>
		private void newSongInfo(string songinfo)
		{
			if (NewSongInfo != null)
			{
				if (owner.InvokeRequired)
				{
					Object[] param = { songinfo.Clone() };
					owner.BeginInvoke(NewSongInfo, param);
				}
				else
					NewSongInfo(songinfo);
			}
		}
		/// <summary>
		/// Send the next user to the main window so it can be updated
		/// </summary>
		/// <param name="nextuser"></param>
		private void newNextUser(string nextuser)
		{
			if (NewNextUser != null)
			{
				if (owner.InvokeRequired)
				{
					Object[] param = { nextuser.Clone() };
					owner.BeginInvoke(NewNextUser, param);
				}
				else
					NewNextUser(nextuser);
			}
		}
		/// <summary>
		/// Let the main window know the current number of skip votes
		/// </summary>
		/// <param name="skipVote"></param>
		private void newSkipVote(int skipVote)
		{
			if (NewSkipVote != null)
			{
				if (owner.InvokeRequired)
				{
					Object[] param = { skipVote };
					owner.BeginInvoke(NewSkipVote, param);
				}
				else
					NewSkipVote(skipVote);
			}
		}

		/// <summary>
		/// Called by the form when adding a playlist item by double-clicking the song.
		/// </summary>
		public void InsertPlayListItem(MusicInfo song)
		{
			// Queued songs are removed from the index list, so a song is shown in only one of the
			// two lists; removing from the queue reverses this.
			playList.Insert(song);
			indexList.Remove(song);
		}
		public void AddPlayListItem(MusicInfo song)
		{
			playList.Add(song);
			indexList.Remove(song);
		}
		public void RemovePlayListItem(MusicInfo song)
		{
			indexList.Add(song);
			playList.Remove(song);
		}
		private void playList_Updated()
		{
			if (PlayListUpdate != null)
			{
				if (owner.InvokeRequired)
					owner.BeginInvoke(PlayListUpdate);
				else
					PlayListUpdate();
			}
		}


		#endregion

		#region Events

		/// <summary>
		/// Losing the connected server from the server list drops the TCP connection as well.
		/// </summary>
		private void servers_ServerGone(Server server)
		{
			if (server == connectedserver)
				ConnectedServer = null;
		}

		private void servers_Updated()
		{
			// Clears the watched server if it is no longer listed; that assignment raises
			// WatchedServerChanged and ClientsUpdated with "<lobby>".
			bool found = false;
			foreach (Server server in Servers.Items)
				if (server == watchedserver)
					found = true;
			if (!found && watchedserver != null)
				WatchedServer = null;
			if (ServersUpdated != null)
			{
				if (owner.InvokeRequired)
					owner.BeginInvoke(new ServerList.UpdateEvent(servers_Updated));
				else
					ServersUpdated();
			}
		}

		private void clients_Updated(string ServerIP)
		{
			if (ClientsUpdated != null)
			{
				if (owner.InvokeRequired)
				{
					Object[] param = { ServerIP.Clone() };
					// Like servers_Updated, this re-posts itself with the same argument so that
					// ClientsUpdated is raised on the UI thread.
					owner.BeginInvoke(new ClientList.UpdateEvent(clients_Updated), param);
				}
				else
					ClientsUpdated(ServerIP);
			}
		}

		private void ampclient_WatchedServerChanged()
		{
			if (WatchedServerChanged != null)
			{
				if (owner.InvokeRequired)
					owner.BeginInvoke(new WatchedServerChangedEvent(ampclient_WatchedServerChanged));
				else
					WatchedServerChanged();
			}
		}

		#endregion

		#region private variables

		/// <summary>
		/// This peer's own identity; its Server field holds the connected server's IP or
		/// "&lt;lobby&gt;" and is sent in every full announcement.
		/// </summary>
		private Client self;
		private Control owner;

		private IPEndPoint localIP;
		private IPEndPoint sendIP;

		private ClientList clients;
		private ServerList servers;

		private Encoding enc;

		private Socket receiver;
		private UdpClient sender;

		/// <summary>
		/// Replaced on each connection; TCP listener threads compare against it to know when to
		/// stop.
		/// </summary>
		private TcpClient tcpclient;

		private System.Timers.Timer aliveTimer;
		private Thread udplistener;
		private Thread tcplistener;

		private Server watchedserver;
		private Server connectedserver;

		/// <summary>
		/// indexList holds the songs the server lists as available, and playList is the local queue
		/// that answers the server's LANamp-GETNEXT requests.
		/// </summary>
		private PlayList indexList;
		private PlayList playList;

		#endregion
	}
}
