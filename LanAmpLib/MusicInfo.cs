/*
 * Holds one audio track's path, file name, artist, title and length, and orders tracks by display
 * name. With live loading on, the file name comes from the path and the metadata setters do
 * nothing, so tags reach the object only through ReadTag. The StreamReader constructor and
 * WriteToStream store the same four text lines in the same order. The length is not part of that
 * record.
 */
using System;
using System.IO;
using TagLib;
using File = TagLib.File;

namespace LANamp
{
	public class MusicInfo : IComparable
	{
		
		private string filename = "", filepath = "";
		private TimeSpan length;
		private string artist = "";
		private string title = "";

		/// <summary>
		/// When true, the Filename, Artist and Title setters are ignored and setting Filepath
		/// derives the file name.
		/// </summary>
		private bool liveload = false;
		private bool unusable = false;
		
		public MusicInfo(string path)
		{
			liveload = true;
			Filepath = path;
		}
		public MusicInfo(bool liveload)
		{
			this.liveload = liveload;
		}
		public MusicInfo()
			: this(false) {}
		/// <summary>
		/// Reads the four lines that WriteToStream writes, in that order. Length stays zero, so
		/// DisplayLength gives "".
		/// </summary>
		public MusicInfo(StreamReader reader)
		{
			liveload = false;
			filepath = reader.ReadLine();
			filename = reader.ReadLine();
			artist = reader.ReadLine();
			title = reader.ReadLine();
		}
		
		public int CompareTo(object obj) 
		{
			if (obj is MusicInfo) 
			{
				MusicInfo comp = (MusicInfo)obj;
				return DisplayName.CompareTo(comp.DisplayName);
			}
			throw new ArgumentException("object is not a MusicInfo object");
		}
		
		public void WriteToStream(StreamWriter writer) 
		{
			writer.WriteLine(filepath);
			writer.WriteLine(filename);
			writer.WriteLine(artist);
			writer.WriteLine(title);
		}
		public override string ToString() 
		{
			return DisplayName;
		}

		public string Filename
		{
			get { return filename; }
			set { if (!liveload) filename = value; }
		}

		public string Artist
		{
			get { return artist; }
			set { if (!liveload) artist = value; }
		}

		public string Title
		{
			get { return title; }
			set { if (!liveload) title = value; }
		}

		public string DisplayName
		{
			// Falls back to the file name when either part is missing. For example, artist "A"
			// with an empty title shows the file name.
			get { return Artist == "" || Title == "" ? Filename : Artist + " - " + Title; }
		}

		public string DisplayLength
		{
			get
			{
				// Hours are folded into minutes, so 1h 2m 5s shows as "62:05".
				if (length.Ticks != 0)
					return String.Format("{0:00}:{1:00}",length.Minutes + length.Hours * 60, length.Seconds);
				return "";

			}
		}

		public TimeSpan Length
		{
			get { return length; }
		}

		public bool Unusable
		{
			get { return unusable; }
		}

		public string Song
		{
			get { return artist == "" || title == "" ? null : artist + " - " + title; }
		}

		public void ReadTag()
		{
			// Cleared first, so if the file cannot be read both stay empty and DisplayName falls
			// back to the file name.
			title = "";
			artist = "";
			
			File file;
			try
			{
				file = TagLib.File.Create(filepath);
			}
			catch (UnsupportedFormatException)
			{
				Console.WriteLine("UNSUPPORTED FILE: " + filepath);
				unusable = true;
				return;
			}
			catch (CorruptFileException)
			{
				Console.WriteLine("CORRUPTED FILE: " + filepath);
				unusable = true;
				return;
			}
			
			title = file.Tag.Title;
			// Taken from the album-artist list, with several names joined by " & ".
			artist = file.Tag.AlbumArtists == null ? String.Empty : String.Join(" & ", file.Tag.AlbumArtists);
			// ReSharper disable once ConditionIsAlwaysTrueOrFalse
			if(file.Properties.MediaTypes != 0)
				length = file.Properties.Duration;
		}
		
		public string Filepath { 
			get { return filepath; } 
			set 
			{ 
				filepath = value;
				if (liveload)
					filename = new FileInfo(filepath).Name;
			} 
		}

	}
}
