/*
 * Runs a LAN music server that drives a local Winamp instance and coordinates clients through UDP
 * broadcasts and per-client TCP connections, all on port 8642. The constructor binds the sockets
 * and starts Winamp. It then starts two timers and two background threads: the UDP loop handles
 * announcements, skip votes and departures, and the TCP loop accepts client connections and sends
 * each new client the playlist. Every second the Winamp timer applies a majority skip vote, picks
 * the next song by asking clients in turn over TCP, falls back to a random playlist entry, and
 * broadcasts status. Every three seconds the alive timer calls the client list's timeout and
 * broadcasts presence. Events raised from worker threads are marshalled to the UI thread through
 * the owner control.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.IO;
using LanWinAmp;
using System.Timers;

namespace LANamp {
	public class LanAmpServer {
		public delegate void SongUpdateEvent(string SongInfo);
		public delegate void Transmission();

		public event ClientList.UpdateEvent ClientsUpdated;
		public event Transmission Rx;
		public event Transmission Tx;
		public event SongUpdateEvent SongUpdate;

		private Server self;
		private Control owner;
		private IPEndPoint localIP;
		private IPEndPoint sendIP;
		private ClientList clients;
		private Encoding enc;
		private Socket receiver;
		private UdpClient sender;
		private TcpListener netlistener;
		private System.Timers.Timer aliveTimer;
		private System.Timers.Timer winampTimer;
		private Thread udplistener;
		private Thread tcplistener;

		/// <summary>
		/// Set on one tick when more than half of the clients have skip-voted and acted on (fade
		/// out) at the next tick, so a skip lags by one Winamp timer interval.
		/// </summary>
		bool doSkip = false;

		Winamp winamp;
		PlayList playlist;

		/// <summary>
		/// Countdown in Winamp timer ticks. It starts at 1, so the first tick with a playlist
		/// cannot start a song. It is reset to 5 after a song is started, so about five more ticks
		/// must pass before another song is chosen. It only counts down while the playlist has
		/// items.
		/// </summary>
		int winampBusy = 1;

		public LanAmpServer(Control Owner, string Servername, string AppVersion) {
			owner = Owner;

			// create local connection 
			localIP = new IPEndPoint(IPAddress.Any, 8642);
			clients = new ClientList(5);
			playlist = new PlayList();
			playlist.NewEntries += new PlayList.NewEntriesEvent(playlist_NewEntries);

			clients.Updated += new ClientList.UpdateEvent(clients_Updated);

			// create the sockets.
			receiver = new Socket(AddressFamily.InterNetwork,	SocketType.Dgram, ProtocolType.Udp);
			netlistener = new TcpListener(localIP);

			// If binding fails, the error is only logged and construction continues. Broadcasts
			// are still sent, but the listener threads below are not started because the receiver
			// is unbound.
			try {
				receiver.Bind(localIP);
				netlistener.Start();
			} catch (Exception e) {
				Console.Out.WriteLine("ERROR: Can't bind to local socket; original error follows:\n" + e.ToString());
			}
			sendIP = new IPEndPoint(IPAddress.Broadcast, 8642);

			// init winamp object
			InitWinamp();

			// Must follow InitWinamp because it reads the Winamp version.
			self = new Server(Client.ToIP(localIP), Servername, Environment.MachineName, AppVersion, winamp.Version, 99);

			// UTF-16 is used for every UDP datagram and the TCP handshake, so clients must decode
			// with the same encoding.
			enc = Encoding.Unicode;
			// create the sender
			sender = new UdpClient();
		
			// create the timeout timer
			aliveTimer = new System.Timers.Timer(3000);
			aliveTimer.Elapsed += new ElapsedEventHandler(TimeOut);
			aliveTimer.Start();

			//Create the Winamp timer
			winampTimer = new System.Timers.Timer(1000);
			winampTimer.Elapsed += new ElapsedEventHandler(winampTimer_Elapsed);
			winampTimer.Start();

			// start the listener
			if (receiver.IsBound) {
				udplistener = new Thread(new ThreadStart(ReceiveLoop));
				udplistener.Name = "UdpListener";
				udplistener.IsBackground = true;
				udplistener.Start();

				tcplistener = new Thread(new ThreadStart(TcpReceiveConnection));
				tcplistener.Name = "TcpListener";
				tcplistener.IsBackground = true;
				tcplistener.Start();
			}

			// The UDP loop recognises this broadcast by its own hostname and takes the sender
			// address as this server's IP, which ANNOUNCE filtering then relies on.
			SendMessage("LANamp-SERVERIAM");
		}

		private void winampTimer_Elapsed(object sender, ElapsedEventArgs e) {
			if (winamp.WinAmpProcess != null) {
				if (doSkip) {
					doSkip = false;
					winamp.FadeOut();
				} else {
					// Example: 2 votes from 3 clients gives 0.67 > 0.5, so a skip is scheduled,
					// while 2 of 4 gives exactly 0.5 and does not.
					if (clients.Count > 0 && (float)clients.SkipVoteCount / clients.Count > 0.5) {
						doSkip = true;
					}
				}

				if (playlist.Items.Count > 0) {

					if (winamp.IsNotPlayingNorPaused && winampBusy == 0) {
						winampBusy = 5;

						ClearSkipVotes();

						winamp.ClearPlaylist();

						MusicInfo nextSong = new MusicInfo();
						// Clients are asked in rotation until one returns a usable song or the
						// rotation returns to the client it started from.
						if (clients.NextClient != null) {
							Client start = clients.NextClient;
							Client end = clients.NextClient;
							do {
								Console.WriteLine("Now to choose: " + start.Nickname);
								nextSong = GetNextSong(clients.CycleClient());
								end = clients.NextClient;
								Console.WriteLine("Next to choose: " + end.Nickname);
							} while (end != start && (nextSong == null || nextSong.Filepath == ""));
							Console.WriteLine("Really next to choose: " + end.Nickname);
						}

						// Playlist items exist here (checked above), so a random entry with a
						// non-empty path is drawn.
						while (nextSong == null || nextSong.Filepath == null || nextSong.Filepath == "") {
							nextSong = playlist.GetRandom();
						}

						if (nextSong != null) {
							Console.Out.WriteLine("Play: " + nextSong.DisplayName);

							winamp.AppendToPlayList(nextSong.Filepath);
							winamp.Play();
						}
					} else {
						if (winampBusy > 0)
							winampBusy--;
					}
				}

				// Example: "Artist - Title" becomes "Artist\nTitle\n(pos / len)" for the local
				// display, while clients receive the raw title in the broadcast.
				string songInfo = winamp.CurrentSong.Replace(" - ", "\n") + "\n(" + winamp.TrackPosition + " / " + winamp.TrackLength + ")";
				SendUpdate(winamp.CurrentSong, winamp.TrackPosition, winamp.TrackLength, clients.SkipVoteCount);
				DoSongUpdate(songInfo);
			}
		}

		/// <summary>
		/// Winamp is restarted with a fresh wrapper and fresh handlers whenever it exits.
		/// </summary>
		private void winamp_Exited() {
			InitWinamp();
		}

		private void InitWinamp() {
			winamp = new Winamp();
			winamp.Exited += new Winamp.StateChangeEvent(winamp_Exited);
			winamp.Started += new Winamp.StateChangeEvent(winamp_Started);

			winamp.Start();
		}

		private void winamp_Started() {
			winamp.Initialize();
		}

		~LanAmpServer() {
			this.ClientsUpdated = null;
		}

		/// <summary>
		/// The alive timer is stopped before the OFFLINE broadcast, so periodic ONLINE messages
		/// stop being sent.
		/// </summary>
		public void Kill() {
			winamp.CleanUp();

			aliveTimer.Stop();
			TellGone();
		}

		public ClientList Clients { get { return clients; } }
		public PlayList Playlist { get { return playlist; } }

		#region Timer stuff
		private void TimeOut(Object source, ElapsedEventArgs e) {
			clients.TimeOut();
			TellAlive();
		}
		#endregion

		private void TellAlive() {
			SendMessage("LANamp-SERVERONLINE");
		}

		private void TellGone() {
			SendMessage("LANamp-SERVEROFFLINE");
		}

		/// <summary>
		/// Each client with a connected TCP socket is told to clear its vote display, then the
		/// server-side vote counts are reset.
		/// </summary>
		public void ClearSkipVotes() {
			StreamWriter tcpstream;

			foreach (Client c in clients.Items) {
				if (c.ServerSocket != null && c.ServerSocket.Connected) {
					tcpstream = new StreamWriter(new NetworkStream(c.ServerSocket));
					tcpstream.WriteLine("LANamp-CLEARSKIPVOTE");
					tcpstream.Flush();
				}
			}
			clients.ClearSkipVotes();
			tcpstream = null;
		}

		public void TellAboutSkipVote(string whoSkipvoted) {
			StreamWriter tcpstream;

			foreach (Client c in clients.Items) {
				if (c.ServerSocket != null && c.ServerSocket.Connected) {
					tcpstream = new StreamWriter(new NetworkStream(c.ServerSocket));
					tcpstream.WriteLine("LANamp-SKIPVOTED");
					tcpstream.WriteLine(whoSkipvoted);
					tcpstream.Flush();
				}
			}
			tcpstream = null;
		}

		/// <summary>
		/// Sends GETNEXT and reads the reply on the calling timer thread. The answer is accepted
		/// only if the first line is SETNEXT and the song that follows is in the server playlist.
		/// Otherwise null is returned, and the caller moves on to the next client.
		/// </summary>
		private MusicInfo GetNextSong(Client client) {
			if (client == null)
				return null;

			StreamWriter tcpsend = new StreamWriter(new NetworkStream(client.ServerSocket));
			StreamReader tcpstream = new StreamReader(new NetworkStream(client.ServerSocket));

			tcpsend.WriteLine("LANamp-GETNEXT");
			tcpsend.Flush();

			Thread.Sleep(50);

			MusicInfo r = null;
			if (tcpstream.ReadLine() == "LANamp-SETNEXT") {
				r = new MusicInfo(tcpstream);
				if (!IsInPlaylist(r.Filepath))
					r = null;
			}

			tcpstream = null;
			tcpsend = null;

			return r;
		}

		/// <summary>
		/// Path comparison ignores case and runs over a clone, so the live playlist is not
		/// enumerated while it may change.
		/// </summary>
		private bool IsInPlaylist(string filepath) {
			if (string.IsNullOrEmpty(filepath))
				return false;
			foreach (MusicInfo item in playlist.Clone().Items) {
				if (string.Equals(item.Filepath, filepath, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// shares the playlist
		/// </summary>
		public void SendPlayList(PlayList newPart) {
			foreach (Client c in this.clients.Items)
				SendPlayList(c, newPart);
		}

		/// <summary>
		/// Each item is preceded by a PLAYLISTITEM line and raises one Tx signal. A final
		/// PLAYLISTSORT line marks the end of the batch.
		/// </summary>
		public void SendPlayList(Client client, PlayList newPart) {
			PlayList p = newPart.Clone();
			StreamWriter tcpstream = new StreamWriter(new NetworkStream(client.ServerSocket));

			foreach (MusicInfo data in p.Items) {
				SendSignal();
				tcpstream.WriteLine("LANamp-PLAYLISTITEM");
				data.WriteToStream(tcpstream);
			}
			tcpstream.Flush();

			tcpstream.WriteLine("LANamp-PLAYLISTSORT");
			tcpstream.Flush();

			tcpstream = null;
			p = null;
		}

		/// <summary>
		/// The datagram is NUL-separated: message, server name, hostname, version, Winamp version.
		/// A failed send is only logged.
		/// </summary>
		public void SendMessage(string message) {
			Byte[] sendbytes;
			string sendString = message + "\0" + this.self.Name + "\0" +
				this.self.Hostname + "\0" + this.self.Version + "\0" + this.self.WinampVersion;
			sendbytes = enc.GetBytes(sendString);
			SendSignal();

			try {
				sender.Send(sendbytes, sendbytes.Length, sendIP);
			} catch {
				Console.WriteLine("No network available to send broadcasts over");
			}
		}

		/// <summary>
		/// Fields in order: SERVERUPDATE, server name, track, position, length, next-client info,
		/// vote count.
		/// </summary>
		public void SendUpdate(string TrackName, string TrackPosition, string TrackLength, int SkipVote) {
			Byte[] sendbytes;
			string sendString = "LANamp-SERVERUPDATE" + "\0" +
				this.self.Name + "\0" + TrackName + "\0" + TrackPosition +
				"\0" + TrackLength + "\0" + clients.NextClientInfo + "\0" +
				SkipVote.ToString();

			sendbytes = enc.GetBytes(sendString);
			SendSignal();
			try {
				sender.Send(sendbytes, sendbytes.Length, sendIP);
			} catch {
				Console.WriteLine("No network available to send broadcasts over");
			}
		}

		/// <summary>
		/// When called off the UI thread, Tx is queued with BeginInvoke rather than run directly.
		/// </summary>
		private void SendSignal() {
			if (this.Tx != null)
				if (owner.InvokeRequired)
					owner.BeginInvoke(new Transmission(this.Tx));
				else
					this.Tx();
		}

		private void ReceiveSignal() {
			if (this.Rx != null)
				if (owner.InvokeRequired)
					owner.BeginInvoke(new Transmission(this.Rx));
				else
					this.Rx();
		}

		/// <summary>
		/// The first TCP packet must be a CONNECT handshake. Its fields are the server IP, nick,
		/// hostname and version; missing trailing fields get defaults. Any other first message
		/// disconnects the socket. Exceptions from one connection are swallowed so the accept loop
		/// keeps running.
		/// </summary>
		private void TcpReceiveConnection() {
			while (tcplistener.IsAlive) {
				Socket socket = netlistener.AcceptSocket();

				try {
					if (socket.Connected) {
						EndPoint endpoint = socket.RemoteEndPoint;

						// 254 bytes of UTF-16 holds at most 127 characters of handshake.
						Byte[] receivebytes = new Byte[254];
						ReceiveSignal();
						socket.Receive(receivebytes);

						string returndata = enc.GetString(receivebytes);
						string[] data = returndata.TrimEnd('\0').Split('\0');

						switch (data[0]) {
							case "LANamp-CONNECT":
								if (data.Length < 2)
									break;
								string serverip = data[1].Trim();
								string version = data.Length > 4 ? data[4].Trim() : "(unknown)";
								string hostname = data.Length > 3 ? data[3].Trim() : "";
								string nick = data.Length > 2 ? data[2].Trim() : "(anonymous)";
								Console.WriteLine("TCP Connect: " + nick + "@" + hostname + " (" + endpoint.ToString() + ") v" + version);
								clients.Alive(endpoint, serverip, nick, hostname, version);
								Client c = clients.NewConnection(socket);
								if (c == null) {
									Console.Out.WriteLine("ERROR: " + Client.ToIP(socket.RemoteEndPoint));
									if (socket.Connected)
										socket.Disconnect(false);
									socket = null;
								} else {
									SendPlayList(c, Playlist);
								}
								break;
							default:
								Console.Out.WriteLine("No LanAmp client: " + Client.ToIP(socket.RemoteEndPoint));
								if (socket != null && socket.Connected)
									socket.Disconnect(false);
								socket = null;
								break;
						}
					}
					Thread.Sleep(5);
				} catch {
				}
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Polls the socket instead of blocking, sleeping 50 ms when no datagram is waiting and 5
		/// ms after handling one. The buffer is sized to Available, so each read takes one whole
		/// datagram.
		/// </summary>
		public void ReceiveLoop() {
			try {
				while (udplistener.IsAlive) {
					if (receiver.Available > 0) {
						Byte[] receivebytes = new Byte[receiver.Available];
						EndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
						receiver.ReceiveFrom(receivebytes, ref endpoint);

						ReceiveSignal();

						string returndata = enc.GetString(receivebytes);

						// At most 5 fields are split, so any NULs after the fourth separator stay
						// in the last field.
						string[] data = returndata.TrimEnd('\0').Split(new char[] { '\0' }, 5);
						switch (data[0]) {
							case "LANamp-SERVERIAM":
								if (data.Length < 3)
									break;

								string host = data[2].Trim();
								string ip = data[1].Trim();

								// Only this server's own broadcast matches its hostname. Its
								// source address is the LAN IP clients will use.
								if (host == self.Hostname) {
									Console.Out.WriteLine("MyAlive: " + host + " (" + endpoint.ToString() + ")");
									self.IPaddress = endpoint.ToString().Split(':')[0];
								}
								break;

							case "LANamp-ANNOUNCE":
								if (data.Length < 2)
									break;
								string serverip = data[1].Trim();
								// Announcements addressed to another server are ignored.
								if (serverip != self.IPaddress)
									break;

								string version = data.Length > 4 ? data[4].Trim() : "(unknown)";
								string hostname = data.Length > 3 ? data[3].Trim() : "";
								string nick = data.Length > 2 ? data[2].Trim() : "(anonymous)";
								Console.WriteLine("Alive: " + nick + "@" + hostname + " (" + endpoint.ToString() + ") v" + version);
								clients.Alive(endpoint, serverip, nick, hostname, version);
								break;

							// Votes from senders not in the client list are dropped. The others
							// are recorded and relayed to all clients.
							case "LANamp-SKIPVOTE":
								Client client = clients.GetClient(endpoint);
								if (client == null)
									break;
								Console.Out.WriteLine("SkipVote: " + client.Nickname + "@" + client.Host);
								client.DoSkipVote();
								TellAboutSkipVote(client.Nickname);
								break;

							case "LANamp-BYEBYE":
								Client gone = clients.GetClient(endpoint);
								if (gone != null)
									Console.Out.WriteLine("Gone: " + gone.Nickname + "@" + gone.Host);
								// Removal is requested even when no matching client was found.
								clients.Gone(endpoint);
								break;

							default:
								break;
						}
						Thread.Sleep(5);
					} else
						Thread.Sleep(50);
				}
			} catch (ThreadAbortException) {
			}
		}

		#region Properties
		public string Name {
			get { return self.Name; }
			// A rename is broadcast at once instead of waiting for the next alive tick.
			set {
				self.Name = value;
				this.TellAlive();
			}
		}

		public string Version { get { return self.Version; } }

		public string WinampVersion {
			get { return self.WinampVersion; }
			set {
				self.WinampVersion = value;
			}
		}

		#endregion

		#region FWD signal from ClientList to UI
		/// <summary>
		/// Off the UI thread, the method re-invokes itself through the owner with a cloned string,
		/// then raises the event on the UI thread.
		/// </summary>
		private void clients_Updated(string Server) {
			if (this.ClientsUpdated != null)
				if (owner.InvokeRequired) {
					object[] b = { Server.Clone() };
					owner.BeginInvoke(new ClientList.UpdateEvent(this.clients_Updated), b);
				} else
					this.ClientsUpdated(Server);
		}

		#region FWD signal from PlayList to me
		/// <summary>
		/// Newly added entries are pushed to every connected client.
		/// </summary>
		private void playlist_NewEntries(PlayList addplaylist) {
			this.SendPlayList(addplaylist);
		}
		#endregion

		private void DoSongUpdate(string SongInfo) {
			if (this.SongUpdate != null)
				if (owner.InvokeRequired) {
					object[] b = { SongInfo.Clone() };
					owner.BeginInvoke(new SongUpdateEvent(this.DoSongUpdate), b);
				} else
					this.SongUpdate(SongInfo);
		}
		#endregion
	}
}
