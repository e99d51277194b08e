/*
 * Keeps the shared list of clients, keyed by IP address, and a rotating pointer to the client
 * whose turn is next. Heartbeats go through Alive, which adds new clients or refreshes lives and
 * details. TimeOut is called periodically to count lives down and drop silent clients, Gone drops
 * one at once, and CycleClient hands out turns in list order. Every access locks the list, and for
 * each change Updated is raised with the affected server address after the lock is released.
 */
namespace LANamp
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Collections;
	 
	public class ClientList
	{
		#region Datatypes
		/// <summary>
		/// Receives the server address whose client count or details changed.
		/// </summary>
		public delegate void UpdateEvent(string IPaddress);
		#endregion
		
		#region Variables
			private ArrayList		clients;
			private int				lives;
			/// <summary>
			/// Client whose turn comes next; null while the list is empty, and moved on by Gone and
			/// TimeOut when it leaves.
			/// </summary>
			private Client			nextClient;
		#endregion

		#region Events
		public event UpdateEvent Updated;
		#endregion

		#region Constructors
		public ClientList(int Lives)
		{
			clients = new ArrayList();
			lives = Lives;

			nextClient = null;
		}

		public ClientList()
			: this(5)
		{
		}
		#endregion

		#region Methods

		/// <summary>
		/// Scans the whole list and returns the last match, or null if no client has this address.
		/// </summary>
		public Client GetClient(string IPaddress)
		{
			Client result = null;

			lock(clients)
			{
				foreach(Client client in clients)
				{
					if(client.IPaddress == IPaddress)
						result = client;
				}
			}

			return result;
		}

		public Client GetClient(EndPoint ep)
		{
			return this.GetClient(Client.ToIP(ep));
		}

		/// <summary>
		/// Only attaches the socket to a client already known from a heartbeat; for an unknown
		/// address it returns null and the socket is not stored.
		/// </summary>
		public Client NewConnection(Socket newSocket)
		{
			string ip = Client.ToIP(newSocket.RemoteEndPoint);
			Client client = null;

			lock(clients)
			{
				foreach(Client existing in clients)
				{
					if(existing.IPaddress == ip)
					{
						existing.ServerSocket = newSocket;
						client = existing;
					}
				}
			}

			return client;
		}

		/// <summary>
		/// Each entry in messages becomes one Updated call after the lock is released. A server
		/// change queues both the old and the new server. Otherwise a changed nickname and a
		/// changed hostname each queue the server, so one heartbeat can raise two events for it. An
		/// unknown address is added with full lives and queues its server once.
		/// </summary>
		public void Alive(string IPaddress, string Server, string Nickname, string Hostname, string AppVersion)
		{
			bool exists = false;
			ArrayList messages = new ArrayList();

			lock(clients)
			{
				foreach(Client client in clients)
				{
					if(client.IPaddress == IPaddress)
					{
						exists = true;
						// Refreshing lives to the list's starting value is what keeps the client
						// from being dropped by TimeOut.
						client.Lives = this.Lives;

						if(client.Server != Server)
						{
							string fromServer = client.Server;
							client.Server = Server;

							messages.Add(fromServer);
							messages.Add(Server);
						}
						else
						{
							//Update client nickname if it has changed
							if(client.Nickname != Nickname)
							{
								client.Nickname = Nickname;
								messages.Add(Server);
							}
							//Update client hostname if it has changed
							if(client.Hostname != Hostname)
							{
								client.Hostname = Hostname;
								messages.Add(Server);
							}
						}
					}
				}
			}

			if(!exists)
			{
				lock(clients)
				{
					clients.Add(new Client(IPaddress, Server, Nickname, Hostname, AppVersion, this.Lives));

					//If there are no other clients then make it 
					//the client who will be the next one to be played
					if(clients.Count == 1)
					{
						nextClient = (Client)clients[0];
					}
				}

				messages.Add(Server);
			}

			if(Updated != null)
				foreach(string message in messages)
					Updated(message);
		}

		public void Alive(EndPoint ep, string Server, string Nickname, string Hostname, string AppVersion)
		{
			this.Alive(Client.ToIP(ep),Server,Nickname,Hostname,AppVersion);
		}

		public void Gone(string IPaddress)
		{
			//Remove client from the list with the specified ip
			//This is done if the client closed the socket gracefully (the other end
			//received zero bytes)

			//Search corresponding server from IP
			Client client = null;

			lock(clients)
			{
				foreach(Client existing in clients)
				{
					if(existing.IPaddress == IPaddress)
					{
						client = existing;
						break;
					}
				}
			}

			if(client != null)
			{
				string server = client.Server;

				//Remove client from list of clients
				lock(clients)
				{
                    //If client which gone is nextClient
                    if (client == nextClient)
                    {
                        // With other clients left, the pointer moves on before removal, while
                        // indexes still include the leaving client: with [A,B,C] and B next, C
                        // becomes next, and with C next it wraps to A. A sole client leaves it
                        // null.
                        if (clients.Count == 1)
                        {
                            nextClient = null;
                        }
                        else
                        {
                            if (clients[clients.Count - 1] == nextClient) //If nextClient is my last client
                            {
                                nextClient = (Client)clients[0]; //Set first client as nextclient
                            }
                            else
                            {
                                nextClient = (Client)clients[clients.IndexOf(nextClient) + 1]; //Set next client as nextClient
                            }
                        }
                    }

					clients.Remove(client);
				}

				//Update status label
				if(Updated != null)
					Updated(server);
			}
		}

		public void Gone(EndPoint ep)
		{
			this.Gone(Client.ToIP(ep));
		}

		#endregion

		#region Properties

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while other threads
		/// change the list.
		/// </summary>
		public ArrayList Items
		{
			get
			{
				ArrayList result;

				lock(clients)
				{
					result = new ArrayList(clients);
				}

				return result;
			}
		}

		public string NextClientInfo
		{
			get
			{
				string result;

				lock(clients)
				{
					if(nextClient != null)
						result = nextClient.Nickname+"@"+nextClient.Hostname.ToLower();
					else
						result = "(none)";
				}

				return result;
			}
		}

		public Client NextClient
		{
			get
			{
				Client result;

				lock(clients)
				{
					result = nextClient;
				}

				return result;
			}
		}

		public Client CycleClient()
		{
			Client result;

			lock(clients)
			{
				// Returns the current pointer and advances it one place, wrapping from last to
				// first: with [A,B,C] and C next, C is returned and A becomes next.
				result = nextClient;

				// With one client the pointer stays put, so the same client is returned every
				// call.
				if(clients.Count > 1)
				{
					if(clients[(clients.Count - 1)] == result)
					{
						nextClient = (Client)clients[0];
					}
					else
					{
						nextClient = (Client)clients[clients.IndexOf(result)+1];
					}
				}
			}

			return result;
		}

		public int Count
		{
			get
			{
				int result;
				lock(clients)
				{
					result = clients.Count;
				}
				return result;
			}
		}

		/// <summary>
		/// Compares each client's reported server text with the server's IPaddress.
		/// </summary>
		public int CountOnServer(Server server)
		{
			int count = 0;

			lock(clients)
			{
				foreach(Client client in clients)
				{
					if(client.Server == server.IPaddress)
					{
						count++;
					}
				}
			}

			return count;
		}

		public int SkipVoteCount
		{
			get
			{
				int result = 0;

				lock(clients)
				{
					foreach(Client client in clients)
					{
						if(client.SkipVote)
						{
							result = result + 1;
						}
					}
				}

				return result;
			}
		}

		public void ClearSkipVotes()
		{
			lock(clients)
			{
				foreach(Client client in clients)
					client.ClearSkipVote();
			}
		}

		public void TimeOut()
		{
			ArrayList messages = new ArrayList();

			lock(clients)
			{
				// Walks backwards so removing a client does not shift any client not yet visited.
				for(int i = clients.Count; i > 0; i--)
				{
					Client client = clients[i-1] as Client;
					// Alive resets Lives, so with 5 lives a client that sends no heartbeat is
					// removed on the fifth call.
					client.Lives = client.Lives - 1;

					if(client.Lives <= 0)
					{
						string server = client.Server;

						//If client gone is nextClient
						if(client == nextClient)
						{
							if(clients.Count == 1)
							{
								nextClient = null;
							}
							else
							{
								if(clients[clients.Count-1] == nextClient) //If nextClient is my last client
								{
									nextClient = (Client)clients[0]; //Set first client as nextclient
								}
								else
								{
									nextClient = (Client)clients[clients.IndexOf(nextClient)+1]; //Set next client as nextClient
								}
							}
						}

						clients.Remove(client);
						messages.Add(server);
					}
				}
			}

			foreach(string message in messages)
			{
				if(Updated != null)
					Updated(message);
			}

			messages.Clear();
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

		#endregion
	}
}
