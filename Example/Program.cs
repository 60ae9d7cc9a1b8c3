/*
 * Runs one of three demos from the command line: a FastTree window that browses a folder and loads
 * subfolders as they are expanded, an update-check window, or a tool that prints, edits or strips
 * an audio file's tags. Main picks the command only when there are exactly two arguments, or more
 * than two with "tags" first. Anything else prints the usage line and returns 1. Tag edits set
 * AudioFileInfo properties by reflection from Field=Value pairs and save. The info is then
 * disposed and re-created from the file, so the final printout shows what was actually written.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Daldelin.Forms.FastTree;
using info.daldelin.Update;
using MetaData;

namespace Example
{
	/// <summary>
	/// The start of each library: "tree DIR", "update FEED_URL", "tags FILE [Field=Value ...]" and
	/// "strip FILE".
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Print looks these up by name, in this order, so each must be a public property of
		/// AudioFileInfo.
		/// </summary>
		static readonly string[] fields = { "Artist", "Album", "Title", "Year", "TrackNumber", "BPM", "Genre", "Comment", "Lyrics",
			"BitRate", "Channels", "SampleRate", "Length", "IsVBR" };

		[STAThread]
		static int Main(string[] args)
		{
			// The && binds before the ||, so "tags f.mp3 Year=2020" (3 args) and "strip f.mp3" (2
			// args) both keep args[0]. "tree DIR extra" (3 args, not "tags") becomes "" and falls
			// through to usage.
			string command = args.Length == 2 || args.Length > 2 && args[0] == "tags" ? args[0] : "";
			switch (command)
			{
				case "tree":
					return Tree(args[1]);
				case "update":
					return CheckUpdate(args[1]);
				case "tags":
				case "strip":
					return Tags(command, args);
				default:
					Console.WriteLine("usage: Example.exe tree DIR | update FEED_URL | tags FILE [Field=Value ...] | strip FILE");
					return 1;
			}
		}

		static int Tree(string dir)
		{
			var form = new Form();
			form.Text = "FastTree example";
			var tree = new FastTree();
			tree.Dock = DockStyle.Fill;
			// Only the top level is read now; deeper levels wait for BeforeExpand.
			tree.Roots = FileNode.Load(dir);
			// The casts hold because FileNode.Load is the only source of nodes here.
			tree.BeforeExpand += (sender, e) => ((FileNode)e.Node).LoadChildren();
			tree.AfterSelect += (sender, e) => Console.WriteLine(e.Node == null ? "(none)" : ((FileNode)e.Node).FullPath);
			form.Controls.Add(tree);
			tree.ReloadData();
			Application.Run(form);
			return 0;
		}

		static int CheckUpdate(string feedUrl)
		{
			var data = new UpdateData();
			data.AppName = "Example";
			data.URL = feedUrl;
			data.HomePage = feedUrl.Substring(0, feedUrl.LastIndexOf('/') + 1);
			data.RegistryKey = @"Software\Example";
			data.Version = 1;
			var update = new Update(data);

			var form = new Form();
			form.Text = "Update example";
			var auto = new CheckBox();
			auto.Text = "Check for updates automatically";
			auto.AutoSize = true;
			auto.Location = new System.Drawing.Point(12, 12);
			// The box starts from the stored enabled state, and each toggle writes it back through
			// Enable.
			auto.Checked = update.IsEnabled();
			auto.CheckedChanged += (sender, e) => update.Enable(auto.Checked);
			var checkNow = new Button();
			checkNow.Text = "Check now";
			checkNow.AutoSize = true;
			checkNow.Location = new System.Drawing.Point(12, 44);
			checkNow.Click += (sender, e) => update.CheckUpdate(Update.Flags.Manual);
			form.Controls.Add(auto);
			form.Controls.Add(checkNow);
			// The automatic check runs once the window is first shown; the button asks for a
			// manual one.
			form.Shown += (sender, e) => update.CheckUpdate(Update.Flags.Auto);
			Application.Run(form);
			return 0;
		}

		static int Tags(string command, string[] args)
		{
			// Null means the extension has no reader, as for a .wav file.
			AudioFileInfo info = FileInfoFactory.CreateInfo(args[1]);
			if (info == null)
			{
				Console.WriteLine("unsupported file type");
				return 1;
			}
			if (command == "strip")
			{
				info.StripMetaData();
				info = Reopen(info, args[1]);
			}
			else if (args.Length > 2)
			{
				// The current values are printed before editing, and again after saving at the
				// end.
				Print(info);
				for (int i = 2; i < args.Length; i++)
				{
					// A count of 2 keeps any later '=' in the value: "Comment=a=b" gives
					// ["Comment", "a=b"]. Without any '=', pair has one element and is rejected
					// below.
					string[] pair = args[i].Split(new[] { '=' }, 2);
					// GetProperty matches names case-sensitively, so "artist" is reported as not a
					// tag field.
					var property = typeof(AudioFileInfo).GetProperty(pair[0]);
					if (pair.Length < 2 || property == null || !property.CanWrite)
					{
						Console.WriteLine("not a tag field: " + args[i]);
						return 1;
					}
					// ChangeType turns the text into the property's type, e.g. "2020" into an int
					// for Year; text that does not parse throws.
					property.SetValue(info, Convert.ChangeType(pair[1], property.PropertyType));
				}
				info.SaveMetaData();
				info = Reopen(info, args[1]);
			}
			Print(info);
			info.Dispose();
			return 0;
		}

		/// <summary>
		/// The old info is disposed before the file is opened again for reading.
		/// </summary>
		static AudioFileInfo Reopen(AudioFileInfo info, string file)
		{
			info.Dispose();
			return FileInfoFactory.CreateInfo(file);
		}

		static void Print(AudioFileInfo info)
		{
			foreach (string name in fields)
				Console.WriteLine(name + ": " + typeof(AudioFileInfo).GetProperty(name).GetValue(info));
		}
	}

	/// <summary>
	/// A file or folder; a folder is expandable until its loaded children turn out empty.
	/// </summary>
	class FileNode : FastTreeNode
	{
		readonly string fullPath;
		readonly bool isFolder;

		FileNode(string fullPath, bool isFolder)
		{
			this.fullPath = fullPath;
			this.isFolder = isFolder;
		}

		public string FullPath
		{
			get { return this.fullPath; }
		}

		/// <summary>
		/// Before LoadChildren runs, a folder counts as expandable without reading the disk; once
		/// children is set, the base class decides.
		/// </summary>
		public override bool IsExpandable
		{
			get { return this.children == null ? this.isFolder : base.IsExpandable; }
		}

		public void LoadChildren()
		{
			// The null check means later expansions reuse the first listing instead of reading the
			// folder again.
			if (this.children == null)
				this.children = Load(this.fullPath);
		}

		/// <summary>
		/// The entries of a folder, folders first, each group sorted by name.
		/// </summary>
		public static FastTreeNode[] Load(string dir)
		{
			// An empty folder yields a zero-length array.
			string[] folders = Directory.GetDirectories(dir);
			string[] files = Directory.GetFiles(dir);
			Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
			Array.Sort(files, StringComparer.OrdinalIgnoreCase);
			var nodes = new FastTreeNode[folders.Length + files.Length];
			for (int i = 0; i < folders.Length; i++)
				nodes[i] = new FileNode(folders[i], true);
			for (int i = 0; i < files.Length; i++)
				nodes[folders.Length + i] = new FileNode(files[i], false);
			return nodes;
		}

		public override string ToString()
		{
			return Path.GetFileName(this.fullPath);
		}
	}
}
