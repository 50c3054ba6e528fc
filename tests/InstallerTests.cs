/*
 * Runs Chat80Installer's Install and Uninstall directly, with a context holding vdir and dir, then
 * checks the Internet shortcut files it writes and the access rights it sets on the data and log
 * folders. Install opens the database dialog, so it is run through DialogDriver and cancelled
 * there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Chat80CustomInstaller.Tests
{
	public class InstallerTests
	{
		// The common Start Menu folder is empty under Mono; with MONO_IOMAP=all the code's
		// "\Chat80 Professional Edition" lands here. The setup creates it before the custom action.
		const string StartMenu = "/Chat80 Professional Edition";

		/// <summary>
		/// Each shortcut file name with the URL expected inside it; the local ones are built from
		/// the vdir "chat80".
		/// </summary>
		static readonly Dictionary<string, string> Shortcuts = new Dictionary<string, string>
		{
			{ "Start Chat80.url", "http://localhost/chat80/client.aspx" },
			{ "Automatic login sample.url", "http://localhost/chat80/testintegratedsecurity.htm" },
			{ "Direct room access sample.url", "http://localhost/chat80/testroomdirect.htm" },
			{ "Chat80 Administration.url", "http://localhost/chat80/ca/default.aspx" },
			{ "Installation notes.url", "http://localhost/chat80/InstallationNotes.htm" },
			{ "Chat80 Web Site.url", "http://www.chatproduct.example" },
		};

		public InstallerTests()
		{
			// xUnit builds a new instance for each test, so the folder exists before every test.
			Directory.CreateDirectory(StartMenu);
		}

		/// <summary>
		/// A null vdir leaves the parameter out, for the missing-path error.
		/// </summary>
		static Chat80Installer Create(string vdir, string dir)
		{
			Chat80Installer installer = new Chat80Installer();
			installer.Context = new InstallContext();
			if (vdir != null)
				installer.Context.Parameters["vdir"] = vdir;
			installer.Context.Parameters["dir"] = dir;
			return installer;
		}

		/// <summary>
		/// getfacl's text listing of the access entries on path.
		/// </summary>
		static string Acl(string path)
		{
			ProcessStartInfo info = new ProcessStartInfo("getfacl", "\"" + path + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process getfacl = Process.Start(info))
			{
				string output = getfacl.StandardOutput.ReadToEnd();
				getfacl.WaitForExit();
				return output;
			}
		}

		[Fact]
		public void InstallWritesTheShortcutsAndGrantsUsersChangeRights()
		{
			// A fresh folder for each run, with the data and log subfolders the installer sets
			// rights on.
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(Path.Combine(dir, "data"));
			Directory.CreateDirectory(Path.Combine(dir, "log"));
			Chat80Installer installer = Create("chat80", dir);

			// Cancelling closes the dialog so that Install can go on to the shortcuts and rights.
			DialogDriver.Run(delegate { installer.Install(new Hashtable()); },
				form => DialogDriver.Click(form, "btnCancel_Click"), new List<string>());

			// The file may begin with a byte order mark, which is trimmed before comparing.
			foreach (KeyValuePair<string, string> shortcut in Shortcuts)
				Assert.Equal("[InternetShortcut]\r\nURL=" + shortcut.Value,
					File.ReadAllText(Path.Combine(StartMenu, shortcut.Key)).TrimStart('\uFEFF'));
			foreach (string folder in new string[] { "data", "log" })
			{
				// cacls.exe is not awaited by the installer
				string path = Path.Combine(dir, folder);
				// Polls up to 100 times at 100 ms, about ten seconds, for the rights to appear.
				for (int i = 0; i < 100 && !Acl(path).Contains("group:users:rwx"); i++)
					Thread.Sleep(100);
				// group:users:rwx is how getfacl shows read, write and execute for the users
				// group.
				Assert.Contains("group:users:rwx", Acl(path));
			}
		}

		[Fact]
		public void InstallWithoutVirtualDirectoryThrows()
		{
			// The dir only needs to exist; the missing vdir alone causes the error.
			InstallException error = Assert.Throws<InstallException>(() => Create(null, Path.GetTempPath()).Install(new Hashtable()));
			Assert.Equal("Virtual directory path not specified", error.Message);
		}

		[Fact]
		public void UninstallRemovesEveryShortcut()
		{
			// Minimal files are enough for Uninstall to find and delete.
			foreach (string name in Shortcuts.Keys)
				File.WriteAllText(Path.Combine(StartMenu, name), "[InternetShortcut]");

			Create("chat80", Path.GetTempPath()).Uninstall(new Hashtable());

			// The file name is the assertion's message, so a failure names the shortcut left
			// behind.
			foreach (string name in Shortcuts.Keys)
				Assert.False(File.Exists(Path.Combine(StartMenu, name)), name);
		}
	}
}
