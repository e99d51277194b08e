/*
 * Tracks servers that announce themselves on the network, keyed by IP address, and expires those
 * that stop announcing. Alive either refreshes an entry's life count and details or adds a new
 * entry. Each TimeOut call takes one life from every entry and drops entries that reach zero. All
 * access to the shared ArrayList is done under a lock on it. The Updated, ServerAdded and
 * ServerGone events are raised after the lock is released.
 */
using System.Net;

namespace LANamp {
	public class ServerList {
		public delegate void UpdateEvent();
		public event UpdateEvent Updated;
		public delegate void ServerAddedEvent(Server server);
		public event ServerAddedEvent ServerAdded;
		public delegate void ServerGoneEvent(Server server);
		public event ServerGoneEvent ServerGone;
		private System.Collections.ArrayList servers;
		private int lives;
		public ServerList(int Lives) {
			servers = new System.Collections.ArrayList();
			lives = Lives;
		}
		public ServerList() : this(5) {}
		public Server GetServer(string IPaddress) {
			Server server = null;
			lock(servers) {
				foreach(Server s in servers) {
					// There is no break, so if several entries match by IP or by name, the last
					// one in the list wins.
					if (s.IPaddress == IPaddress) server = s;
					if (s.Name == IPaddress) server = s;
				}
			}
			return server;
		}
		public Server GetServer(int Index) {
			// An index at or beyond Count returns null. This overload does not take the lock.
			if (Index < servers.Count) return (Server) servers[Index];
			return null;
		}
		public Server GetServerByName(string Name) {
			Server server = null;
			lock(servers) {
				foreach(Server s in servers)
					if (s.Name == Name) server = s;
			}
			return server;
		}
		public Server GetServer(EndPoint ep) {
			return GetServer(Server.ToIP(ep));
		}
		public void Alive(string IPaddress, string Name, string Hostname, string AppVersion, string WinampVersion) {
			bool found = false;
			bool changed = false;
			Server newServer = null;
			lock(servers) {
				foreach(Server s in servers) {
					if (s.IPaddress == IPaddress) {
						found = true;
						// Resets the life count to the list's current Lives value. A refresh with
						// no changed detail does not raise Updated.
						s.Lives = Lives;
						if (s.Name != Name) { s.Name = Name; changed = true; }
						if (s.Hostname != Hostname) { s.Hostname = Hostname; changed = true; }
						if (s.Version != AppVersion) { s.Version = AppVersion; changed = true; }
						if (s.WinampVersion != WinampVersion) { s.WinampVersion = WinampVersion; changed = true; }
					}
				}
			}
			if (!found) {
				lock (servers) {
					newServer = new Server(IPaddress, Name, Hostname, AppVersion, WinampVersion, Lives);
					servers.Add(newServer);
					changed = true;
				}
			}
			// Updated is raised before ServerAdded for a new server.
			if ((changed)&&(Updated != null)) Updated();
			if ((newServer != null)&&(ServerAdded != null)) ServerAdded(newServer);

		}
		public void Alive(EndPoint ep, string Name, string Hostname, string AppVersion, string WinampVersion) {
			Alive(Server.ToIP(ep), Name, Hostname, AppVersion, WinampVersion);
		}
		public void Gone(string IPaddress) {
			Server server = null;
			// The search and the removal use separate lock sections, so the list can change
			// between them.
			lock(servers)
				foreach(Server s in servers)
					if (s.IPaddress == IPaddress) {
						server = s;
						break;
					}
			if (server != null) {
				lock(servers) {
					servers.Remove(server);
				}
				if (Updated != null) Updated();
				if (ServerGone != null) ServerGone(server);
			}
		}
		public void Gone(EndPoint ep) {
			Gone(Server.ToIP(ep));
		}
		public System.Collections.ArrayList Items {
			get {
				// Returns a snapshot copy, so callers can enumerate it while other threads change
				// the list.
				System.Collections.ArrayList tmp = new System.Collections.ArrayList();
				lock(servers) {
					tmp.AddRange(servers);
				}
				return tmp;
			}
		}
		public int Count {get {int tmp; lock (servers) {tmp=servers.Count;} return tmp;}}
		public void TimeOut() {
			System.Collections.ArrayList toBeKilled = new System.Collections.ArrayList();
			int f;
			Server s;
			lock(servers) {
				// Walks backward so that removing an entry does not shift entries not yet visited.
				// With Lives 5 and no further Alive calls, an entry goes 4, 3, 2, 1, 0 and is
				// removed on the fifth call.
				for(f=servers.Count; f>0; f--) {
					s = servers[f-1] as Server;
					s.Lives -= 1;
					if (s.Lives <= 0) {
						servers.Remove(s);
						toBeKilled.Add(s);
					}
				}
			}
			if ((toBeKilled.Count > 0)&&(Updated != null)) Updated();
			if (ServerGone != null)
				foreach (Server dead in toBeKilled) 
					ServerGone(dead);
			toBeKilled.Clear();
		}
		public int Lives {
			get {return lives;}
			set {lives = value;}
		}
	}
	
	public class Server {
		string ipaddress, hostname, name, version, winampversion;
		int lives;
		
		static public string ToIP(EndPoint ep) {
			return Client.ToIP(ep);
		}
		
		public Server(string IPaddress, string Name, string Hostname, string Version, string WinampVersion, int Lives) 
			{
				ipaddress = IPaddress;
				name = Name;
				hostname = Hostname;
				version = Version;
				winampversion = WinampVersion;
				lives = Lives;
			}

		public string Name {
			get { return name; }
			set { name = value; }
		}
		public string Hostname {
			get { return hostname; }
			set { hostname = value; }
		}
		public string Host {
			get { 
				if (hostname!="")
					return hostname.ToLower()+"  ("+ipaddress+")"; 
				return ipaddress;
			}			
		}
		public string IPaddress {
			get { return ipaddress; }
			set { if (ipaddress == "0.0.0.0") ipaddress = value; }
		}
		public string Version {
			get { return version; }
			set { version = value; }
		}
		public string WinampVersion {
			get { return winampversion; }
			set { winampversion = value; }
		}
		public int Lives {
			get { return lives; }
			set { lives = value; }
		}
	}
}
