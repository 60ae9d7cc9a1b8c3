/*
 * Shows the parsed feed in a rich-text box: a bold "News" heading with the MOTD, and a bold update
 * heading with the version and changelog. The three buttons close the form, open the home page, or
 * record the offered version as ignored.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace info.daldelin.Update
{
	internal partial class UpdateForm : Form
	{
		private readonly UpdateInfo info;
		private readonly UpdateData data;
		
		internal UpdateForm(UpdateInfo info, UpdateData data)
		{
			this.data = data;
			this.info = info;
			InitializeComponent();
			
			Fill();
			this.Text += " - " + data.AppName;
		}
		
		/// <summary>
		/// Each part is appended by setting SelectionFont before writing SelectedText at the caret,
		/// so a heading is bold and the text after it is regular.
		/// </summary>
		private void Fill()
		{	
			if (info.MOTD != "")
			{
				rtfMessage.SelectionFont = new Font(rtfMessage.SelectionFont, FontStyle.Bold);
				rtfMessage.SelectedText = data.AppName + " News";
				rtfMessage.SelectionFont = new Font(rtfMessage.SelectionFont, FontStyle.Regular);
				rtfMessage.SelectedText ="\n\n" + info.MOTD + "\n\n";
			}
			if (info.Update)
			{
				rtfMessage.SelectionFont = new Font(rtfMessage.SelectionFont, FontStyle.Bold);
				rtfMessage.SelectedText = "A new update is available";
				rtfMessage.SelectionFont = new Font(rtfMessage.SelectionFont, FontStyle.Regular);
				rtfMessage.SelectedText = String.Format("\n\nVersion {0:D}.{1:D} (release {2:D}, build {3:D}) of {4} is available.\n\n", info.Version, info.Revision, info.Release, info.Build, data.AppName);
				rtfMessage.SelectionFont = new Font(rtfMessage.SelectionFont, FontStyle.Bold);
				rtfMessage.SelectedText = "Release changes";
				rtfMessage.SelectionFont = new Font(rtfMessage.SelectionFont, FontStyle.Regular);
				rtfMessage.SelectedText = "\n\n" + info.ChangeLog + "\n\n";
				// The skip button is made visible only when a newer version is shown.
				btSkipUpdate.Visible = true;
			}
			// Moves the caret back to the start of the text.
			rtfMessage.Select(0, 0);
		}
		
		void btClose_Click(object sender, EventArgs e)
		{
			Close();
		}
		
		void btVisitWebSite_Click(object sender, EventArgs e)
		{
			try {
				System.Diagnostics.Process.Start(data.HomePage);
			} catch (System.ComponentModel.Win32Exception) {
				// Mono on Linux cannot shell-execute a URL; xdg-open hands it to the user's browser.
				System.Diagnostics.Process.Start("xdg-open", data.HomePage);
			}
			Close();
		}
		
		void btSkipUpdate_Click(object sender, EventArgs e)
		{
			RegistryKey currentUser = Registry.CurrentUser;
			RegistryKey key = null;
			try {
				// Writes the same Ignore* values that CheckIgnore in the Update class reads, so
				// later checks hide this version and every older one.
				key = currentUser.CreateSubKey(global::info.daldelin.Update.Update.GetKeyName(data));
				key.SetValue("IgnoreVersion", info.Version);
				key.SetValue("IgnoreRevision", info.Revision);
				key.SetValue("IgnoreRelease", info.Release);
				key.SetValue("IgnoreBuild", info.Build);
			}
			finally {
				if (key != null) key.Close();
				currentUser.Close();
			}
			Close();
		}
	}
}
