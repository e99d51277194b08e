/*
 * Holds what is known about one remote client: its IP address, nickname, hostname, application
 * version, the server it reports, a countdown of lives, a skip-vote flag and an optional connected
 * socket. ClientList creates these, matches them by IPaddress, resets Lives on each heartbeat and
 * attaches sockets through ServerSocket.
 */
namespace LANamp
{
	using System;
	using System.Net;
	using System.Net.Sockets;

	public class Client
	{
		#region Variables
			private string		ipaddress;
			private string		hostname;
			private string		server;
			private string		nickname;
			private string		version;
			private bool		skipVote;

			private Socket		serverSocket;

			private int			lives;
		#endregion

		#region Constructors
		public Client(string IPaddress, string Server, string Nickname, string Hostname, string Version, int Lives)
		{
			this.ipaddress = IPaddress;
			this.nickname  = Nickname;
			this.hostname  = Hostname;
			this.version   = Version;
			this.lives	   = Lives;
			this.server    = Server;

			this.skipVote  = false;
		}

		~Client()
		{
			if(this.serverSocket != null && this.serverSocket.Connected == true)
				this.serverSocket.Close();
		}
		#endregion

		#region Methods

		public static string ToIP(EndPoint ep)
		{
			return ep.ToString().Split(':')[0];
		}
		#endregion

		#region Properties
		
		public string Nickname
		{
			get
			{
				return this.nickname;
			}
			set
			{
				this.nickname = value;
			}
		}

		public string Hostname
		{
			get
			{
				return this.hostname;
			}
			set
			{
				this.hostname = value;
			}
		}

		public string Host
		{
			get
			{
				if(this.hostname == "")
					return this.ipaddress;
				else
					return this.hostname.ToLower() + "  (" + this.ipaddress + ")";
			}
		}

		public string IPaddress
		{
			get
			{
				return this.ipaddress;
			}
		}

		public string Version
		{
			get
			{
				return this.version;
			}
		}

		public string Server
		{
			get
			{
				return this.server;
			}
			set
			{
				this.server = value;
			}
		}
	
		public int Lives
		{
			get
			{
				return this.lives;
			}
			set
			{
				this.lives = value;
			}
		}

		public bool SkipVote
		{
			get
			{
				return this.skipVote;
			}
			set
			{
				this.skipVote = value;
			}
		}

		
		/// <summary>
		/// A vote only counts once a socket has been attached.
		/// </summary>
		public void DoSkipVote()
		{
			if(this.serverSocket != null)
				this.skipVote = true;
		}

		public void ClearSkipVote()
		{
			this.skipVote = false;
		}

		public Socket ServerSocket
		{
			get
			{
				return this.serverSocket;
			}
			// Disconnects any connected current socket first, allowing it to be reused, then
			// stores the new one only if it is connected; otherwise the field keeps its old value.
			set
			{
				if(this.serverSocket != null && this.serverSocket.Connected == true)
					this.serverSocket.Disconnect(true);

				if(value.Connected == true)
					this.serverSocket = value;
			}
		}
		#endregion
	}
}
