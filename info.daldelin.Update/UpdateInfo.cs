/*
 * Holds the fields parsed from one feed download, which the Update class fills and UpdateForm
 * reads.
 */
using System;

namespace info.daldelin.Update
{
	internal class UpdateInfo
	{
		int version;
		int revision;
		int build;
		int release;
		string url;
		string note;
		int size;
		/// <summary>
		/// Set only when the feed version is newer than the running app and is not ignored.
		/// </summary>
		bool update;
		string motd;
		/// <summary>
		/// Numeric id from the "MOTD n" line, which decides whether the message counts as new.
		/// </summary>
		int motdID;
		string changelog;
		
		/// <summary>
		/// The string fields start as "" so the parser can append with += and callers can compare
		/// with "". URL has no default and stays null until a URL line is parsed.
		/// </summary>
		internal UpdateInfo()
		{
			motd = "";
			note = "";
			changelog = "";
			version = 0;
			revision = 0;
			build = 0;
			release = 0;
			size = 0;
			motdID = 0;
			update = false;
		}
		
		internal string URL {
			get { return url; }
			set { url = value; }
		}
		
		internal string Note {
			get { return note; }
			set { note = value; }
		}
		
		internal string MOTD {
			get { return motd; }
			set { motd = value; }
		}
		
		internal int MOTDID {
			get { return motdID; }
			set { motdID = value; }
		}
		
		internal string ChangeLog {
			get { return changelog; }
			set { changelog = value; }
		}
		
		internal int Size {
			get { return size; }
			set { size = value; }
		}
		
		internal bool Update {
			get { return update; }
			set { update = value; }
		}
		
		internal int Version {
			get { return version; }
			set { version = value; }
		}
		
		internal int Revision {
			get { return revision; }
			set { revision = value; }
		}
		
		internal int Release {
			get { return release; }
			set { release = value; }
		}
		
		internal int Build {
			get { return build; }
			set { build = value; }
		}
	}
}
