using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using info.daldelin.Update;
using Microsoft.Win32;
using Xunit;

// WinForms under Mono is driven from one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Each test has its own registry key and a feed file reached by a file:// URL.
	/// </summary>
	public class UpdateTests : IDisposable
	{
		/// <summary>
		/// A fresh key per instance keeps stored choices, such as the enabled flag, seen news or a
		/// skipped version, from leaking between tests.
		/// </summary>
		readonly string registryKey = @"Software\DaldelinTests\" + Guid.NewGuid().ToString("N");
		readonly string feed = Path.GetTempFileName();

		public void Dispose()
		{
			foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
				form.Close();
			// Passing false makes a missing key no error, e.g. when a test stored nothing.
			Registry.CurrentUser.DeleteSubKeyTree(this.registryKey, false);
			File.Delete(this.feed);
		}

		Update Create(int version)
		{
			var data = new UpdateData();
			data.AppName = "Test";
			data.URL = new Uri(this.feed).AbsoluteUri;
			data.RegistryKey = this.registryKey;
			data.Version = version;
			return new Update(data);
		}

		/// <summary>
		/// Checks the feed text and pumps messages until the download is handled or the time is
		/// up; returns whether it was handled.
		/// </summary>
		static bool Check(Update update, string feedText, string feedFile, double seconds = 10)
		{
			File.WriteAllText(feedFile, feedText);
			// The private field "client" is read by name, so renaming it breaks every test here.
			var client = (WebClient)typeof(Update).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update);
			bool done = false;
			DownloadStringCompletedEventHandler handler = (sender, e) => done = true;
			client.DownloadStringCompleted += handler;
			// WebClient raises its completion event on the captured context, so it arrives on this
			// thread, where DoEvents processes it.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			update.CheckUpdate(Update.Flags.Auto);
			for (var until = DateTime.Now.AddSeconds(seconds); !done && DateTime.Now < until; Thread.Sleep(10))
				Application.DoEvents();
			// Unhooking keeps repeated checks on the same Update from stacking handlers.
			client.DownloadStringCompleted -= handler;
			return done;
		}

		static Form UpdateWindow()
		{
			return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Auto Update - Test");
		}

		static string Text(Form form)
		{
			return form.Controls.OfType<RichTextBox>().Single().Text;
		}

		const string UpdateFeed = "UPDATE\nVERSION 1.2.3.4\nCHANGELOG\n- fixed things\nENDCHANGELOG\nENDUPDATE\n";

		[Fact]
		public void OffersANewerVersionWithItsChanges()
		{
			Assert.True(Check(this.Create(1), UpdateFeed, this.feed));
			string text = Text(UpdateWindow());
			Assert.Contains("Version 1.2 (release 3, build 4) of Test is available.", text);
			Assert.Contains("- fixed things", text);
		}

		[Fact]
		public void ShowsNewsOnce()
		{
			const string news = "MOTD 3\nHello news\nENDMOTD\n";
			Assert.True(Check(this.Create(1), news, this.feed));
			var form = UpdateWindow();
			Assert.Contains("Hello news", Text(form));
			form.Close();
			// A second Update on the same registry key must remember that news 3 was shown.
			Assert.True(Check(this.Create(1), news, this.feed));
			Assert.Null(UpdateWindow());
		}

		[Fact]
		public void SkippedVersionIsNotOfferedAgain()
		{
			Assert.True(Check(this.Create(1), UpdateFeed, this.feed));
			UpdateWindow().Controls.OfType<Button>().Single(b => b.Text == "Skip this version").PerformClick();
			Assert.Null(UpdateWindow());
			Assert.True(Check(this.Create(1), UpdateFeed, this.feed));
			Assert.Null(UpdateWindow());
			Assert.True(Check(this.Create(1), UpdateFeed.Replace("1.2.3.4", "1.2.3.5"), this.feed));
			Assert.NotNull(UpdateWindow());
		}

		[Fact]
		public void OffersNoEqualOrOlderVersion()
		{
			var update = this.Create(2);
			Assert.True(Check(update, UpdateFeed.Replace("1.2.3.4", "1.0.1.0"), this.feed));
			Assert.Null(UpdateWindow());
			Assert.True(Check(update, UpdateFeed.Replace("1.2.3.4", "2.0.0.0"), this.feed));
			Assert.Null(UpdateWindow());
		}

		[Fact]
		public void DisabledAutomaticCheckDoesNothing()
		{
			var update = this.Create(1);
			Assert.True(update.IsEnabled());
			update.Enable(false);
			// A new instance reads the disabled state back from the registry.
			Assert.False(this.Create(1).IsEnabled());
			// With checks disabled no download completes, so the one-second wait expires and Check
			// returns false.
			Assert.False(Check(update, UpdateFeed, this.feed, 1));
			Assert.Null(UpdateWindow());
			update.Enable(true);
			Assert.True(Check(update, UpdateFeed, this.feed));
			Assert.NotNull(UpdateWindow());
		}
	}
}
