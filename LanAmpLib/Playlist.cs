/*
 * Holds an ordered list of songs with a selected item, and builds new lists by scanning folders
 * for .mp3 files. Editing methods change the list under its lock and then raise Updated;
 * Add(PlayList) merges another list, sorts it and raises NewEntries. IndexFolder shows a progress
 * form and either scans one folder on the calling thread or scans each ';'-separated path
 * recursively on a background thread. Each top-level scan reads tags, drops unreadable files and
 * merges the result into this list, reporting progress through calls marshalled to the form.
 * GetNext takes songs from the head; GetRandom only picks one.
 */
namespace LANamp
{
	using System;
	using System.Collections;
	using System.Windows.Forms;
	using System.IO;
	using System.Threading;

	public class PlayList
	{
		// Data type overview:
		//
		// PlayList.playlist:		1-dimensional, sortable ArrayList	[MusicInfo,MusicInfo,MusicInfo,...]
		// 
		#region Datatypes

		public delegate void NewEntriesEvent(PlayList addplaylist);
		public event NewEntriesEvent NewEntries;
		public delegate void UpdatedEvent();
		public event UpdatedEvent Updated;

		#endregion

		#region Variables
		
		private ArrayList playlist;
		/// <summary>
		/// Count of files dropped because their tags could not be read; added to this list's count
		/// by Add(PlayList).
		/// </summary>
		private int unusablesRemoved;
		private MusicInfo selectedItem;
		private frmIndexing indexForm;
		/// <summary>
		/// Wall time of the most recent completed top-level scan.
		/// </summary>
		public TimeSpan timeNeeded;

		#endregion

		#region Contructors

		public PlayList()
		{
			playlist = new ArrayList();
		}

		#endregion

		#region Properties

		public int Count
		{
			get
			{
				int result;

				lock(playlist)
				{
					result = playlist.Count;
				}

				return result;
			}
		}

		public TimeSpan Length
		{
			get
			{
				TimeSpan result = new TimeSpan();

				lock(playlist)
				{
					foreach(MusicInfo song in playlist)
						result += song.Length;
				}

				return result;
			}
		}

		/// <summary>
		/// Returns the list object itself, not a copy; the lock covers only taking the reference.
		/// </summary>
		public ArrayList Items
		{
			get
			{
				ArrayList result;

				lock(playlist)
				{
					result = playlist;
				}

				return result;
			}
		}

		/// <summary>
		/// The new list shares the same MusicInfo objects; only the ArrayList is copied.
		/// </summary>
		public PlayList Clone()
		{
			PlayList result;

			lock(playlist)
			{
				result = new PlayList();
				result.playlist = (ArrayList)playlist.Clone();
			}

			return result;
		}
	
		public MusicInfo SelectedItem
		{
			get
			{
				return selectedItem;
			}
		}

		#endregion

		#region Classic methods

		public void Add(MusicInfo song)
		{
			lock(playlist)
			{
				playlist.Add(song);
				selectedItem = song;
			}

			DoUpdate();
		}

		public void Insert(MusicInfo song)
		{
			lock(playlist)
			{
				playlist.Insert(0,song);
				selectedItem = song;
			}

			DoUpdate();
		}

		public void Remove(MusicInfo song)
		{
			int i;

			lock(playlist)
			{
				i = playlist.IndexOf(song);

				// After removal the selection moves to the item that slid into the same index, or
				// to the new last item: removing c from [a,b,c] selects b.
				if((i > -1) && (i < playlist.Count))
				{	
					playlist.RemoveAt(i);
		
					if(playlist.Count > 0)
						selectedItem = (MusicInfo)((i < playlist.Count) ? playlist[i] : playlist[i - 1]);
					else
						selectedItem = null;
				}
			}

			DoUpdate();
		}

		public void RemoveAt(int index)
		{
			lock(playlist)
			{
				if ((index > -1) && (index < playlist.Count))
				{	
					playlist.RemoveAt(index);
		
					if(playlist.Count > 0)
						selectedItem = (MusicInfo)((index < playlist.Count) ? playlist[index] : playlist[index - 1]);
					else
						selectedItem = null;
				}
			}

			DoUpdate();
		}

		public void Add(PlayList addplaylist)
		{
			lock(playlist)
			{
				playlist.AddRange(addplaylist.playlist);
			}

			unusablesRemoved += addplaylist.unusablesRemoved;

			this.Sort();

			if(NewEntries != null)
				NewEntries(addplaylist);

			DoUpdate();
		}

		public void Sort()
		{
			lock(playlist)
			{
				playlist.Sort();
			}
		}

		public void MoveUp(int index)
		{
			MusicInfo item;

			lock(playlist)
			{
				if(index > 0)
				{
					item = (MusicInfo)playlist[index];

					if(item != null)
					{
						// Inserting first shifts the original one place right, so it is removed at
						// index+1: MoveUp(2) on [a,b,c] gives [a,c,b,c] and then [a,c,b].
						playlist.Insert(index-1,item);
						playlist.RemoveAt(index+1);
						selectedItem = item;
					}
				}
			}

			DoUpdate();
		}

		public void MoveDown(int index)
		{
			MusicInfo item;

			lock(playlist)
			{
				// The last item cannot move down; removing it and reinserting it one place later
				// swaps it with its neighbour.
				if((index > -1) && (index < playlist.Count - 1))
				{
					item = (MusicInfo)playlist[index];

					if(item != null)
					{
						playlist.RemoveAt(index);
						playlist.Insert(index+1,item);
						selectedItem = item;
					}
				}
			}

			DoUpdate();
		}

		public void Clear()
		{
			playlist.Clear();
			selectedItem = null;

			DoUpdate();
		}
		#endregion

		#region Indexing methods

		public void IndexFolder(string path, bool recursive)
		{
			indexForm = new frmIndexing();

			if(recursive)
			{
				indexForm.labStatus.Text = "Starting thread...";
				indexForm.Show();

				// A background thread does not keep the process alive after the UI closes.
				Thread indexthread = new Thread(new ParameterizedThreadStart(this.indexfolder_threaded));
				indexthread.Name = "FileIndexer";
				indexthread.IsBackground = true;
				indexthread.Start(path);
			}
			else
			{
				indexForm.labStatus.Text = "Indexing files...";
				indexForm.Show();
				indexfolder_simple(path);
			}
		}

		public void IndexFolder(string path)
		{
			this.IndexFolder(path,true);
		}

		public void UpdateStatus(string newStatus)
		{
			// BeginInvoke queues the update on the form's thread and returns without waiting for
			// it to run.
			indexForm.BeginInvoke(new frmIndexing.UpdateStatusEvent(indexForm.UpdateStatus),new object[] {newStatus.Clone()});
		}

		public void UpdateLocation(string newLocation)
		{
			indexForm.BeginInvoke(new frmIndexing.UpdateLocationEvent(indexForm.UpdateLocation),new object[] {newLocation.Clone()});	
		}

		public void UpdateFolder(string newFolder)
		{
			indexForm.BeginInvoke(new frmIndexing.UpdateFolderEvent(indexForm.UpdateFolder),new object[] {newFolder.Clone()});
		}

		public void SetProgress(int progress)
		{
			// Invoke, unlike the text updates, blocks the indexing thread until the form has
			// applied the value.
			indexForm.Invoke(new frmIndexing.SetProgresEvent(indexForm.SetProgress),new object[] {progress});
		}

		public void SetTotalProgress(int progress)
		{
			indexForm.Invoke(new frmIndexing.SetProgresEvent(indexForm.SetTotalProgress),new object[] {progress});
		}

		public void ResetProgress(int maxValue)
		{
			indexForm.BeginInvoke(new frmIndexing.ResetProgressEvent(indexForm.ResetProgress),new object[] {maxValue});
		}

		public void MarqueeProgress()
		{
			indexForm.BeginInvoke(new frmIndexing.MarqueeProgressEvent(indexForm.MarqueeProgress));
		}

		private void indexfolder_threaded(object opath)
		{
			string path = (string)opath;

			// Each ';'-separated path is scanned recursively into its own new list and merged
			// separately.
			foreach(string thepath in path.Split(';'))
				indexfolder(thepath, new PlayList(), true);

			indexForm.Invoke(new MethodInvoker(indexForm.Close));
		}

		private void indexfolder_simple(string path)
		{
			PlayList newplaylist = new PlayList();
			indexfolder(path,newplaylist, false);

			indexForm.Close();
		}

		private void indexfolder(string path, PlayList newlist, bool recursive)
		{
			indexfolder(path,newlist,recursive,true);
		}

		/// <summary>
		/// Recursive calls pass firstlevel false and add into the same list, so only the top-level
		/// call reads tags, removes unusable files and merges.
		/// </summary>
		private void indexfolder(string path, PlayList newlist, bool recursive, bool firstlevel)
		{
			DateTime now = System.DateTime.Now;
			
			SetTotalProgress(0);

			//Set fields
			UpdateLocation("Indexing folder:");
			UpdateFolder(path);
			UpdateStatus("Indexing files...");

			DirectoryInfo dir = new DirectoryInfo(path);

			try
			{
				if(recursive)
					foreach (DirectoryInfo sdir in dir.GetDirectories()) 
					{
						indexfolder(sdir.FullName, newlist, recursive, false);
						Thread.Sleep(5);
					}

				//Index all mp3 files in this folder
				foreach (FileInfo file in dir.GetFiles("*.mp3")) 
				{
					newlist.Add(new MusicInfo(file.FullName));
				}

				if(firstlevel)
				{

					//Read ID3 tags
					SetTotalProgress(10);

					UpdateStatus("Reading ID3 tags...");
					UpdateLocation("Folder:");
					UpdateFolder(path);

					string lastFolder = path;
					int fileNumber = 1;
					int total = newlist.Items.Count;

					ResetProgress(total);

					ArrayList unusables = new ArrayList(50);
					foreach(MusicInfo file in newlist.Items)
					{
						SetProgress(fileNumber);
						// Tag reading fills total progress from 10 to 180 of 200: file 50 of 100
						// gives 10 + 85 = 95.
						SetTotalProgress(10 + (int)(170*((double)fileNumber / total)));

						fileNumber++;

						path = new FileInfo(file.Filepath).DirectoryName;

						if(path != lastFolder)
						{
							lastFolder = path;
							UpdateFolder(path);
						}

						file.ReadTag();

						//Mark the file for removal if it could not be read
						if(file.Unusable)
							unusables.Add(file);
					}

					// Saved on the new list so that Add(PlayList) can add it to this list's count.
					newlist.unusablesRemoved = unusables.Count;

					//Remove files with no tags
					total = unusables.Count;
					SetTotalProgress(180);

					UpdateStatus("Removing unusable files ("+total+")...");
					UpdateLocation("File:");

					//Do removal
					fileNumber = 1;
					ResetProgress(total);
					foreach(MusicInfo file in unusables)
					{
						SetProgress(fileNumber);
						// Removal fills 180 to 190. With no unusable files the loop does not run,
						// so the zero total is never divided by.
						SetTotalProgress(180 + (int)(10*((double)fileNumber / total)));

						UpdateFolder(file.Filepath);

						newlist.Remove(file);

						fileNumber++;
					}

					unusables = null;

					MarqueeProgress();
					newlist.playlist.Sort();

					SetTotalProgress(190);

					UpdateStatus("Merging new songs in existing list...");
					UpdateLocation("");
					UpdateFolder("");

					// Merging sorts this list again and raises NewEntries and Updated.
					Add(newlist); //Add updated list to existing list

					SetTotalProgress(195);

					UpdateStatus("Communicating new items...");

					SetTotalProgress(200);

					UpdateStatus("Done");
					DateTime done = System.DateTime.Now;

					Console.WriteLine("Total files read:      "+(newlist.Count + newlist.unusablesRemoved));
					Console.WriteLine("Total files unusable:  "+newlist.unusablesRemoved);
					Console.WriteLine("Total files added:     "+newlist.Count);

					Console.WriteLine("Total running time:    "+(done - now));
					// Guarded so that an empty scan does not divide the running time by zero.
					if((newlist.Count + newlist.unusablesRemoved) > 0)
						Console.WriteLine("Average time per file: "+(new TimeSpan( (done - now).Ticks / (newlist.Count + newlist.unusablesRemoved))));
					Console.WriteLine("Total playlist length: "+this.Length);

					timeNeeded = done - now;

				}
				
				DoUpdate();
			}
			catch
			{
			}
		}

		#endregion

		#region Random methods

		public MusicInfo GetNext()
		{
			MusicInfo result = null;

			lock(playlist)
			{
				if(playlist.Count > 0)
				{
					// The selection moves to the new head only if the taken song was selected and
					// songs remain.
					MusicInfo file = (MusicInfo)playlist[0];
					playlist.Remove(file);
					result = file;

					if((file == selectedItem) && (playlist.Count > 0))
						selectedItem = (MusicInfo)playlist[0];
				}
			}

			DoUpdate();

			return result;
		}

		public MusicInfo GetRandom()
		{
			MusicInfo result;

			lock(playlist)
			{
				if(playlist.Count > 0)
				{
					// Picks without removing; the song stays in the list.
					Random rand = new Random();
					result = (MusicInfo)playlist[rand.Next(playlist.Count)];
				}
				else
					result = null;
			}
			
			return result;
		}

		#endregion

		/// <summary>
		/// Raised outside any lock, after the change is complete.
		/// </summary>
		private void DoUpdate()
		{
			if(this.Updated != null)
				this.Updated();
		}
	}
}
