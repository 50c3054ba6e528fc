/*
 * Runs as a custom setup action that installs a local web application. Install requires a "vdir"
 * parameter, shows a database setup dialog for the data folder, and writes Internet shortcut files
 * to local pages under that virtual directory. It then uses cacls to grant the Users group change
 * rights on the data folder, the database file and the log folder. Uninstall deletes the same six
 * shortcut names. The Start Menu folder path is built once in the constructor and shared by both
 * shortcut helpers, and helper failures are printed to the console without stopping setup.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;

namespace Chat80CustomInstaller
{
	[RunInstaller(true)]
	public class Chat80Installer : Installer
	{
		private string startMenuFolder = string.Empty;


		public Chat80Installer()
		{
			this.startMenuFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu) + @"\Chat80 Professional Edition";
			// Swaps any occurrence of the current user's name in the path for "All Users"; if the
			// name does not appear, the path is unchanged.
			this.startMenuFolder = this.startMenuFolder.Replace(System.Environment.UserName, "All Users");
		}
	

		#region Installation

		public override void Install(IDictionary stateSaver) 
		{
			base.Install(stateSaver);

			string vdir = string.Empty;
			string installLocation = string.Empty;

			//check for virtual directory
			if (Context.Parameters["vdir"] == null ||
				Context.Parameters["vdir"] == String.Empty)
				throw new InstallException("Virtual directory path not specified");

			
			// Only "vdir" is validated; "dir" is taken as given and becomes the root for the data
			// and log folders.
			vdir = Context.Parameters["vdir"];
			installLocation = Context.Parameters["dir"];

			 //install database
			string dataPath = Path.Combine(installLocation, "data");
			// ShowDialog blocks until the dialog closes, so shortcuts and permissions are applied
			// only afterwards; the dialog result is not checked.
			FormDbInstall form = new FormDbInstall(dataPath);
            form.ShowDialog();
			
			//create shortcuts
			createWebShortcut("Start Chat80.url", "http://localhost/" + vdir + "/client.aspx");
			createWebShortcut("Automatic login sample.url", "http://localhost/" + vdir + "/testintegratedsecurity.htm");
			createWebShortcut("Direct room access sample.url", "http://localhost/" + vdir + "/testroomdirect.htm");
			createWebShortcut("Chat80 Administration.url", "http://localhost/" + vdir + "/ca/default.aspx");
			createWebShortcut("Installation notes.url", "http://localhost/" + vdir + "/InstallationNotes.htm");

			//apply ACL
			dodijeliDozvole(dataPath,"Users", "C");
			dodijeliDozvole(Path.Combine(dataPath,"ch80db.mdb"), "Users", "C");
			createWebShortcut("Chat80 Web Site.url", "http://www.chatproduct.example");
            dodijeliDozvole(Path.Combine(installLocation, "log"), "Users", "C");
		}

		#endregion

		#region Uninstall

		public override void Uninstall(IDictionary savedState)
		{
			obrisiShortcut("Chat80 Web Site.url");
			obrisiShortcut("Start Chat80.url");
			obrisiShortcut("Installation notes.url");
			obrisiShortcut("Automatic login sample.url");
			obrisiShortcut("Direct room access sample.url");
			obrisiShortcut("Chat80 Administration.url");

			base.Uninstall (savedState);
		}

		#endregion



		#region Helper functions for Permissions
		private void dodijeliDozvole(string direktoriji, string korisnik, string dozvola) 
		{
			try 
			{
				// /E edits the existing ACL instead of replacing it, and /G grants the user that
				// right. The process is not awaited, so failures only reach the console and setup
				// continues; only its handle is released.
				using (Process.Start("cacls.exe", "\"" + direktoriji + "\"" + " /E /G " + korisnik + ":" + dozvola))
				{
				}
			} 
			catch (Exception ex) 
			{
				Console.WriteLine(ex.ToString());
			}
		}

		#endregion
		
		#region Helper functions for shortcuts
		private void obrisiShortcut(string name) 
		{
			try 
			{
				// File.Delete does not throw when the file is absent, so removing a shortcut that
				// was never created is silent.
				File.Delete(Path.Combine(this.startMenuFolder, name));	
			}
			catch (Exception ex) 
			{
				Console.WriteLine(ex.ToString());
			}
		}

		private void createWebShortcut(string name, string url) 
		{
			StreamWriter sw = null;
			try 
			{
				// Passing false overwrites any existing shortcut, and Encoding.Default writes in
				// the system's ANSI code page.
				sw = new StreamWriter(Path.Combine(this.startMenuFolder, name), false, System.Text.Encoding.Default);

				// A .url file is INI-style: an [InternetShortcut] section whose URL key holds the
				// target.
				sw.Write("[InternetShortcut]\r\nURL=" + url);
                sw.Flush();
                sw.Close();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
			finally 
			{
				// Releases the file when writing throws; after a successful write, closing again
				// has no effect.
				if (sw != null)
				{
					sw.Close();
				}
			}
		}

		#endregion
	 

	}
}
