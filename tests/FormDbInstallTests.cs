using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Chat80CustomInstaller.Tests
{
	public class FormDbInstallTests
	{
		/// <summary>
		/// Ends in "Database=" so that Query can append the database name.
		/// </summary>
		static readonly string ConnectionString = "Server=127.0.0.1; UID=" + DialogDriver.Login + "; PWD=" + DialogDriver.Password + "; Database=";

		static object Query(string sql, string database = "Chat80")
		{
			using (SqlConnection connection = new SqlConnection(ConnectionString + database))
			{
				connection.Open();
				// ExecuteScalar gives the first column of the first row; a missing table makes it
				// throw a SqlException.
				return new SqlCommand(sql, connection).ExecuteScalar();
			}
		}

		/// <summary>The row count of each table and the version row.</summary>
		static string Snapshot()
		{
			string[] tables = { "tSettingsGroups", "tSettings", "tSettingsValues", "tRooms", "tBadWordTypes", "tBanType", "tUserRoles", "tUsers", "tDbInfo" };
			// Counts in the order listed, then name and version, for example "…,1,1,Chat80 1" for
			// one user, one version row, and version 1 of Chat80.
			return string.Join(",", tables.Select(t => Query("SELECT COUNT(*) FROM " + t).ToString()))
				+ "," + Query("SELECT Name FROM tDbInfo") + " " + Query("SELECT Version FROM tDbInfo");
		}

		/// <summary>Install, by default with the database name left empty.</summary>
		static bool Install(List<string> captions, string database = "")
		{
			// True when the install click closed the dialog; false when it left it open and
			// DialogDriver closed it.
			return DialogDriver.Run(delegate(FormDbInstall form)
			{
				DialogDriver.SignIn(form, DialogDriver.Password);
				// Snapshot reads the Chat80 database, so the first test expects an empty name to
				// install into Chat80.
				DialogDriver.Get<ComboBox>(form, "cboDatabases").Text = database;
				DialogDriver.Click(form, "btnInstall_Click");
			}, captions);
		}

		[Fact]
		public void InstallCreatesTheDatabaseThenLeavesItAsItIs()
		{
			List<string> captions = new List<string>();
			Assert.True(Install(captions));
			Assert.Empty(captions);

			DataSet settings = new DataSet();
			settings.ReadXml(Path.Combine(DialogDriver.DataFolder, "settings.xml"));
			// Rooms rows whose Watch column is the text 'true', compared below with rows of tRooms
			// whose Watch is 1.
			int watched = settings.Tables["Rooms"].Select("Watch = 'true'").Length;
			// Seven counts from settings.xml in Snapshot's table order, then one user, one version
			// row, and name Chat80 at version 1.
			string expected = string.Join(",", new string[] { "Groups", "Settings", "Values", "Rooms", "BadWordTypes", "BanTypes", "UserRoles" }
				.Select(t => settings.Tables[t].Rows.Count.ToString())) + ",1,1,Chat80 1";
			Assert.Equal(expected, Snapshot());
			Assert.Equal(watched.ToString(), Query("SELECT COUNT(*) FROM tRooms WHERE Watch = 1").ToString());
			// The installed admin user has role 1.
			Assert.Equal("1", Query("SELECT RoleID FROM tUsers WHERE Nick = 'admin' AND Pass = 'admin'").ToString());

			// A current database is left as it is and the dialog closes.
			Assert.True(Install(captions));
			Assert.Empty(captions);
			Assert.Equal(expected, Snapshot());

			// An older version takes the upgrade branch, which has no steps: the dialog stays open.
			Query("UPDATE tDbInfo SET Version = 0");
			// Taken after the version was set to 0, so it ends in "Chat80 0" and shows the upgrade
			// branch changed nothing.
			string old = Snapshot();
			Assert.False(Install(captions));
			Assert.Empty(captions);
			Assert.Equal(old, Snapshot());

			object[] databases = null;
			DialogDriver.Run(delegate(FormDbInstall form)
			{
				DialogDriver.SignIn(form, DialogDriver.Password);
				DialogDriver.Click(form, "btngetdatabases_Click_1");
				databases = DialogDriver.Get<ComboBox>(form, "cboDatabases").Items.Cast<object>().ToArray();
			}, captions);
			// The database list holds the installed database as well as master.
			Assert.Contains("Chat80", databases);
			Assert.Contains("master", databases);

			// An existing database without the version table is not the product's: the error
			// shows and nothing is installed into it.
			Query("CREATE DATABASE [Notes]", "master");
			// Notes has a table but no tDbInfo.
			Query("CREATE TABLE tNotes (Note nvarchar(50))", "Notes");
			Assert.False(Install(captions, "Notes"));
			// Exactly one box, captioned Error, was shown during this install.
			Assert.Equal(new[] { "Error" }, captions);
			// tDbInfo was never created in Notes.
			Assert.Throws<SqlException>(() => Query("SELECT COUNT(*) FROM tDbInfo", "Notes"));
		}

		[Fact]
		public void TestConnectionReportsSuccessOrTheError()
		{
			List<string> captions = new List<string>();
			string server = null;
			DialogDriver.Run(delegate(FormDbInstall form)
			{
				// the stand-in's browser answer fills the server list
				server = DialogDriver.Get<ComboBox>(form, "cboSqlServers").Text;
				DialogDriver.SignIn(form, DialogDriver.Password);
				DialogDriver.Click(form, "btnTestConnection_Click");
				DialogDriver.SignIn(form, "wrong");
				DialogDriver.Click(form, "btnTestConnection_Click");
			}, captions);
			// The server list is filled when the dialog opens, before any step runs.
			Assert.Equal("127.0.0.1", server);
			// success shows the setup's caption, an error only its message
			Assert.Equal(new[] { "Chat80 Setup", "" }, captions);
		}

		[Fact]
		public void InstallAndUpgradeBoxesShowTheConnectionGroupOnlyWhileChecked()
		{
			DialogDriver.Run(delegate(FormDbInstall form)
			{
				CheckBox install = DialogDriver.Get<CheckBox>(form, "chkInstallSqlServer");
				CheckBox upgrade = DialogDriver.Get<CheckBox>(form, "chkUpgrade");
				GroupBox group = DialogDriver.Get<GroupBox>(form, "groupConStr");
				Button button = DialogDriver.Get<Button>(form, "btnInstall");

				// Setting Checked does not raise Click, so each change is followed by a direct
				// call to its handler; the handlers keep the two boxes opposite.
				install.Checked = true;
				DialogDriver.Click(form, "chkInstallSqlServer_Click");
				Assert.True(group.Visible && button.Enabled && !upgrade.Checked);
				install.Checked = false;
				DialogDriver.Click(form, "chkInstallSqlServer_Click");
				Assert.True(!group.Visible && !button.Enabled && upgrade.Checked);

				upgrade.Checked = false;
				DialogDriver.Click(form, "chkUpgrade_Click");
				Assert.True(!group.Visible && !button.Enabled && install.Checked);
				upgrade.Checked = true;
				DialogDriver.Click(form, "chkUpgrade_Click");
				Assert.True(group.Visible && button.Enabled && !install.Checked);
			}, new List<string>());
		}

		[Fact]
		public void OnlySqlServerAuthenticationEnablesTheLoginFields()
		{
			DialogDriver.Run(delegate(FormDbInstall form)
			{
				Control[] fields = { DialogDriver.Get<TextBox>(form, "txtLoginName"), DialogDriver.Get<TextBox>(form, "txtPassword"),
					DialogDriver.Get<Label>(form, "lblLogin"), DialogDriver.Get<Label>(form, "lblPassword") };
				// Windows authentication is the choice when the dialog opens.
				Assert.All(fields, f => Assert.False(f.Enabled));
				// No handler is called here: setting Checked alone must update the fields.
				DialogDriver.Get<RadioButton>(form, "radioSqlServer").Checked = true;
				Assert.All(fields, f => Assert.True(f.Enabled));
				DialogDriver.Get<RadioButton>(form, "radioWindows").Checked = true;
				Assert.All(fields, f => Assert.False(f.Enabled));
			}, new List<string>());
		}
	}
}
