/*
 * Checks a remote plain-text feed for news messages and newer versions of an application, and
 * keeps per-user state under HKEY_CURRENT_USER. CheckUpdate starts an asynchronous download, and
 * the completion handler parses the feed line by line into an UpdateInfo. The parse uses a small
 * state machine: IDLE branches into MOTD or UPDATE blocks, and UPDATE can enter a nested CHANGELOG
 * block. After parsing, the handler saves the MOTD id and opens UpdateForm when there is news or a
 * newer version. The AutoUpdate registry subkey holds the Enabled flag, LastMOTD and the Ignore*
 * values.
 */
using System;
using Microsoft.Win32;
using System.Net;

namespace info.daldelin.Update
{
	public class UpdateData
	{
		string appName;
		string url;
		int version;
		int revision;
		int release;
		int build;
		string homePage;
		string registryKey;
		
		public string AppName {
			get { return appName; }
			set { appName = value; }
		}
		
		public string URL {
			get { return url; }
			set { url = value; }
		}
		
		public string HomePage {
			get { return homePage; }
			set { homePage = value; }
		}
		
		public string RegistryKey {
			get { return registryKey; }
			set { registryKey = value; }
		}
		
		public int Version {
			get { return version; }
			set { version = value; }
		}
		
		public int Revision {
			get { return revision; }
			set { revision = value; }
		}
		
		public int Release {
			get { return release; }
			set { release = value; }
		}
		
		public int Build {
			get { return build; }
			set { build = value; }
		}
	}
	
	public class Update
	{
		/// <summary>
		/// Auto is zero, so a bit test can only detect Manual.
		/// </summary>
		[FlagsAttribute]
		public enum Flags
		{
			Auto = 0,
			Manual = 1
		}
		
		enum ParseState
		{
			IDLE = 0,
			UPDATE = 1,
			MOTD = 2,
			CHANGELOG = 3
		}

		readonly UpdateData data;
		readonly string keyName;
		readonly WebClient client;
		/// <summary>
		/// Current parser mode, reset to IDLE at the start of each download result.
		/// </summary>
		ParseState state;
		/// <summary>
		/// Highest MOTD id already shown; read in the constructor and replaced by SetLastMOTD after
		/// each parse.
		/// </summary>
		int lastmotd;
		UpdateForm form;
		Flags flags;

		public Update(UpdateData data)
		{
			this.data = data;
			keyName = GetKeyName(data);
			client = new WebClient ();
			// Needs keyName, which is assigned just above.
			lastmotd = GetLastMOTD();
			client.Headers[HttpRequestHeader.UserAgent] = "info.daldelin.Update/" + Version.GetShortVersion() + " (" + data.AppName + ")";
			client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(client_DownloadStringCompleted);
		}
		
		internal static string GetKeyName(UpdateData data)
		{
			// The Update and UpdateForm classes both use this to address the same AutoUpdate
			// subkey.
			return data.RegistryKey + "\\AutoUpdate";
		}

		int GetLastMOTD()
		{
			RegistryKey currentUser = Registry.CurrentUser;
			RegistryKey key = null;
			// -1 when the key or value is absent, so a first MOTD with id 0 still counts as new.
			int id = -1;
			
			try {
				key = currentUser.OpenSubKey(keyName);
				if (key != null)
					id = Convert.ToInt32(key.GetValue("LastMOTD", -1));
			}
			finally {
				if (key != null) key.Close();
				currentUser.Close();
			}
			return id;
		}
		
		public void Enable(bool enable)
		{
			RegistryKey currentUser = Registry.CurrentUser;
			RegistryKey key = null;
			
			try {
				key = currentUser.CreateSubKey(keyName);
				key.SetValue("Enabled", enable);
			}
			finally {
				if (key != null) key.Close();
				currentUser.Close();
			}
		}
		
		public bool IsEnabled()
		{
			RegistryKey currentUser = Registry.CurrentUser;
			RegistryKey key = null;
			// A missing key or value means automatic checks are on.
			bool enabled = true;
			
			try {
				key = currentUser.OpenSubKey(keyName);
				if (key != null)
					enabled = Convert.ToBoolean(key.GetValue("Enabled", true));
			}
			finally {
				if (key != null) key.Close();
				currentUser.Close();
			}
			return enabled;
		}
		
		public void CheckUpdate(Flags flags)
		{
			try {
				this.flags = flags;
				// Closes any open form and cancels a pending download before a new request reuses
				// the same WebClient.
				CleanUp();
				// A manual check bypasses the Enabled setting.
				if ((flags & Flags.Manual) != 0 || IsEnabled())
					client.DownloadStringAsync(new Uri(data.URL));
			}
			catch (Exception ex) {
				System.Windows.Forms.MessageBox.Show("An error occurred while checking for new updates:\n\n" + ex.Message, data.AppName + " - Auto Update");
			}
		}
		
		public void CleanUp()
		{
			try {
				if (form != null) {
					form.Close();
					form.Dispose();
					form = null;
				}
				client.CancelAsync();
			}
			catch {
			}
		}
		
		void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			try {
				string[] lines;
				UpdateInfo info = new UpdateInfo();
				// Rethrowing sends download errors to the same dialog as parse errors.
				if (e.Error != null) throw e.Error;
				
				// Line endings are normalised so CRLF and LF feeds split the same way.
				lines = e.Result.Replace("\r\n", "\n").Split('\n');
				state = ParseState.IDLE;
				
				foreach (string line in lines) {
					switch(state) {
						case ParseState.IDLE:
							ParseIdle(info, line);
							break;
						case ParseState.MOTD:
							ParseMOTD(info, line);
							break;
						case ParseState.CHANGELOG:
							ParseChangeLog(info, line);
							break;
						case ParseState.UPDATE:
							ParseUpdate(info, line);
							break;
					}
				}
				
				// Stores whatever MOTDID the parse left, which is 0 if the feed had no MOTD line.
				SetLastMOTD(info);
				
				if (info.MOTD != "" || info.Update) {
					form = new UpdateForm(info, data);
					form.Show();
				}
				else {
				   // Only a manual check reports a no-update result.
				   if ((flags & Flags.Manual) != 0)
				   	System.Windows.Forms.MessageBox.Show("You are up-to-date.", data.AppName + " - Auto Update");
				}
			}
			catch (Exception ex) {
				System.Windows.Forms.MessageBox.Show("An error occurred while checking for new updates:\n\n" + ex.Message + "\n\n" + ex.StackTrace, data.AppName + " - Auto Update");
			}
		}
		
		void SetLastMOTD(UpdateInfo info)
		{
			RegistryKey currentUser = Registry.CurrentUser;
			RegistryKey key = null;

			try {
				lastmotd = info.MOTDID;
				key = currentUser.CreateSubKey(keyName);
				key.SetValue("LastMOTD", info.MOTDID);
			}
			finally {
				if (key != null) key.Close();
				currentUser.Close();
			}
		}
		
		void ParseUpdate(UpdateInfo info, string line)
		{
			int val;
			string[] verarr;
			
			if (line.ToUpper() == "ENDUPDATE") {
				state = ParseState.IDLE;
				return;
			}
			
			if (line.Length >= 9 && line.Substring(0, 7).ToUpper() == "VERSION") {
				verarr = line.Substring(8).Split('.');
				// Parts that are missing or not numeric leave the previous value, which is 0 from
				// the constructor.
				if (verarr.Length > 0 && Int32.TryParse(verarr[0], out val))
					info.Version = val;
				if (verarr.Length > 1 && Int32.TryParse(verarr[1], out val))
					info.Revision = val;
				if (verarr.Length > 2 && Int32.TryParse(verarr[2], out val))
					info.Release = val;
				if (verarr.Length > 3 && Int32.TryParse(verarr[3], out val))
					info.Build = val;
				info.Update = (info.Version > data.Version || 
				               info.Version == data.Version && info.Revision > data.Revision ||
				               info.Version == data.Version && info.Revision == data.Revision && info.Release > data.Release ||
				               info.Version == data.Version && info.Revision == data.Revision && info.Release == data.Release && info.Build > data.Build) &&
				               CheckIgnore(info);
				return;
			}

			if (line.Length >= 5 && line.Substring(0, 3).ToUpper() == "URL") {
				info.URL = line.Substring(4);
				return;
			}
			
			if (line.Length >= 6 && line.Substring(0, 4).ToUpper() == "NOTE") {
				info.Note = line.Substring(5);
				return;
			}

			if (line.Length >= 6 && line.Substring(0, 4).ToUpper() == "SIZE" && Int32.TryParse(line.Substring(5), out val)) {
				info.Size = val;
				return;
			}
	
			// Depends on info.Update being set already, so the VERSION line must come before
			// CHANGELOG.
			if (line.ToUpper() == "CHANGELOG" && info.Update)
				state = ParseState.CHANGELOG;
		}
		
		bool CheckIgnore(UpdateInfo info)
		{
			RegistryKey currentUser = Registry.CurrentUser;
			RegistryKey key = null;
			// Stays true if the key does not exist.
			bool update = true;
			
			try {
				key = currentUser.OpenSubKey(keyName);
				if (key != null) {
					int ignoreVersion = Convert.ToInt32(key.GetValue("IgnoreVersion", 0));
					int ignoreRevision = Convert.ToInt32(key.GetValue("IgnoreRevision", 0));
					int ignoreRelease = Convert.ToInt32(key.GetValue("IgnoreRelease", 0));
					int ignoreBuild = Convert.ToInt32(key.GetValue("IgnoreBuild", 0));
					update = info.Version > ignoreVersion ||
				             info.Version == ignoreVersion && info.Revision > ignoreRevision ||
				             info.Version == ignoreVersion && info.Revision == ignoreRevision && info.Release > ignoreRelease ||
				             info.Version == ignoreVersion && info.Revision == ignoreRevision && info.Release == ignoreRelease && info.Build > ignoreBuild;
				}
			}
			finally {
				if (key != null) key.Close();
				currentUser.Close();
			}
			return update;
		}

		void ParseChangeLog(UpdateInfo info, string line)
		{
			if (line.ToUpper() == "ENDCHANGELOG") {
				// Returns to UPDATE rather than IDLE, so the block still needs ENDUPDATE.
				state = ParseState.UPDATE;
				return;
			}
			
			info.ChangeLog += line + "\n";
		}
		
		void ParseMOTD(UpdateInfo info, string line)
		{
			if (line.ToUpper() == "ENDMOTD") {
				state = ParseState.IDLE;
				return;
			}
			
			// Lines are kept only for an id newer than the last one shown, but ENDMOTD is still
			// consumed.
			if (info.MOTDID > lastmotd)
				info.MOTD += line + "\n";
		}
		
		void ParseIdle(UpdateInfo info, string line)
		{
			if (line.ToUpper() == "UPDATE") {
				state = ParseState.UPDATE;
				return;
			}

			// The length check needs at least one character after "MOTD" and its separator, so a
			// bare "MOTD" line is ignored.
			if (line.Length >= 6 && line.Substring(0, 4).ToUpper() == "MOTD") {
				int id;
				state = ParseState.MOTD;
				// An id that is not numeric becomes 0.
				info.MOTDID = Int32.TryParse(line.Substring(5), out id) ? id : 0;
				return;
			}
		}
	}
}
