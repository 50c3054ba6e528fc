/*
 * Collects SQL Server connection choices in a dialog, then creates and seeds a database for the
 * application. The install button builds a connection string from the server box, the
 * authentication radio buttons and the database box. SelectDatabaseAction then decides whether the
 * target is missing, empty or older. On Install, the script from the database folder runs first,
 * followed by seed rows from settings.xml. createConStr is the one place connection strings are
 * built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Security.Cryptography;
using System.Configuration.Install;
using System.ComponentModel;

namespace Chat80CustomInstaller
{
	public class FormDbInstall : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox chkInstallSqlServer;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnInstall;
		private System.Windows.Forms.GroupBox groupConStr;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ComboBox cboSqlServers;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.RadioButton radioWindows;
		private System.Windows.Forms.RadioButton radioSqlServer;
		private System.Windows.Forms.TextBox txtLoginName;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Label lblLogin;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.Button btnTestConnection;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ComboBox cboDatabases;
		private System.Windows.Forms.Button btngetdatabases;
		/// <summary>
		/// Holds the server and credential part built by the latest createConStr call, without any
		/// Database part; every call overwrites it.
		/// </summary>
		private string connStr;
		private System.Windows.Forms.CheckBox chkUpgrade;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Folder given by the caller; both the script file and settings.xml are resolved inside
		/// it.
		/// </summary>
		private string databaseFolder = string.Empty;
		/// <summary>
		/// Set by the install button to the connection string for the chosen database.
		/// </summary>
		private string _connectionString = string.Empty;
		/// <summary>
		/// Schema version written to tDbInfo on install; SelectDatabaseAction picks Upgrade when
		/// the stored version is lower. Example: a stored 0 against 1 gives Upgrade, while a stored
		/// 1 gives Unknown.
		/// </summary>
		private const int CURRENT_VERSION = 1;

		/// <summary>
		/// Result of SelectDatabaseAction; Unknown means the install button has nothing to run.
		/// </summary>
		private enum EDatabaseActions
		{
			Unknown,
			Install,
			Upgrade
		}

		/// <summary>
		/// Fills the server list and then the database list for whatever server name ends up in the
		/// box. A failure in server lookup is swallowed, so the form still opens with empty lists.
		/// </summary>
		public FormDbInstall(string dbDir)
		{
			InitializeComponent();
			databaseFolder = dbDir;

			try
			{
				string[] servers = DBGrep.SqlLocator.GetServers();
				// A null result leaves the server box empty, so the user can type a name instead.
				if (servers != null)
					cboSqlServers.DataSource = servers;

                RefreshDatabases();
			}
			catch
			{
			}
		}

        /// <summary>
        /// Lists database names from the sp_databases procedure, connecting to master with the
        /// current authentication choice. Errors are shown in a message box rather than thrown, and
        /// the cursor is restored in every case.
        /// </summary>
        private void RefreshDatabases()
        {
            cboDatabases.Items.Clear();
            // Without a server name there is nothing to connect to, so the list stays cleared.
            if (cboSqlServers.Text == string.Empty)
                return;

            SqlConnection connection = null;
            try
            {
                this.Cursor = Cursors.WaitCursor;

                connection = new SqlConnection(createConStr("master"));
                // CommandType stays Text; a batch made of just the procedure name still executes
                // it.
                SqlCommand command = new SqlCommand("sp_databases", connection);
                connection.Open();
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    cboDatabases.Items.Add(reader["DATABASE_NAME"].ToString());
                }
                
                reader.Close();
                connection.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // Closing after an earlier successful Close is harmless, and this covers the path
                // where Open or the reader threw.
                if (connection != null)
                    connection.Close();
                this.Cursor = Cursors.Default;
            }
        }

		/// <summary>
		/// Builds a connection string from the server box and authentication controls, adding a
		/// Database part only for a non-empty name. Example: server "srv" with Windows
		/// authentication and "master" gives "Server=srv; Integrated Security=SSPI;
		/// Database=master".
		/// </summary>
		private string createConStr(string database)
		{
			connStr = "Server=" + this.cboSqlServers.Text + "; ";
			// With SQL Server authentication, the login and password boxes are copied into UID and
			// PWD as typed.
			if (radioWindows.Checked) // Windows 
				connStr += "Integrated Security=SSPI; ";
			else
				connStr += "UID=" + this.txtLoginName.Text + "; PWD=" + this.txtPassword.Text + "; ";

			if (database != string.Empty)
				return connStr + "Database=" + database;

			return connStr;
		}

		/// <summary>
		/// Runs the script from readSqlFile against the chosen database on one open connection, one
		/// command per piece split on '#'. Example: "A#B" runs A, then B. A failure stops at that
		/// piece, leaves earlier pieces applied and is rethrown.
		/// </summary>
		private void installDatabase()
		{
			SqlConnection connection = null;
			try
			{
				connection = new SqlConnection(createConStr(this.cboDatabases.Text));
				connection.Open();

				string script = readSqlFile();				
				string[] commands = script.Split('#');
				foreach(string com in commands)
				{
					SqlCommand sqlCom = new SqlCommand(com, connection);
					sqlCom.CommandType = CommandType.Text;
					sqlCom.ExecuteNonQuery();
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				if (connection != null)
				{
					connection.Close();
					connection.Dispose();
				}
			}
		}

		/// <summary>
		/// Seeds the script's tables from settings.xml, then adds an admin user and the version
		/// row. The DataSet needs the tables Groups, Settings, Values, Rooms, BadWordTypes,
		/// BanTypes and UserRoles; if one is missing, the lookup returns null and the loop throws.
		/// Rows carrying GroupID or SettingID are inserted after the groups and settings. There is
		/// no transaction, so a failure leaves earlier rows in place.
		/// </summary>
		private void insertValues()
		{
			string XmlFile = System.IO.Path.Combine(databaseFolder, "settings.xml");
			DataSet set = new DataSet("Chat80Settings");
			// ReadXml runs before the connection opens, so a missing or malformed file fails
			// without touching the database.
			set.ReadXml(XmlFile);

			SqlConnection connection = null;
			try
			{
				connection = new SqlConnection(createConStr(this.cboDatabases.Text));
				connection.Open();
				// One command object is reused; each row clears the parameters before adding its
				// own.
				SqlCommand com = new SqlCommand("", connection);
				com.CommandType = CommandType.Text;

				DataTable table = set.Tables["Groups"];
				// Groups
				foreach (DataRow row in table.Rows)
				{
					com.CommandText = "INSERT INTO tSettingsGroups VALUES( @GroupID, @Name )";
					com.Parameters.Clear();
					com.Parameters.AddWithValue("@GroupID", row["GroupID"].ToString());
					com.Parameters.AddWithValue("@Name", row["Name"].ToString());
					com.ExecuteNonQuery();
				}

				// Settings
				table = set.Tables["Settings"];
				foreach (DataRow row in table.Rows)
				{
					com.CommandText = "INSERT INTO tSettings( GroupID, Identifier, [Value], ValueTypeID, Description, HelpText ) VALUES( "
						+ "@GroupID, @Identifier, @Value, @ValueTypeID, @Description, @HelpText )";
					com.Parameters.Clear();
					com.Parameters.AddWithValue("@GroupID", row["GroupID"].ToString());
					com.Parameters.AddWithValue("@Identifier", row["Identifier"].ToString());
					com.Parameters.AddWithValue("@Value", row["Value"].ToString());
					com.Parameters.AddWithValue("@ValueTypeID", row["ValueTypeID"].ToString());
					com.Parameters.AddWithValue("@Description", row["Description"].ToString());
					com.Parameters.AddWithValue("@HelpText", row["HelpText"].ToString());
					com.ExecuteNonQuery();
				}

				// Settings values
				table = set.Tables["Values"];
				foreach (DataRow row in table.Rows)
				{
					com.CommandText = "INSERT INTO tSettingsValues( SettingID, [Value], Description ) VALUES( "
						+ "@SettingID, @Value, @Description )";
					com.Parameters.Clear();
					com.Parameters.AddWithValue("@SettingID", row["SettingID"].ToString());
					com.Parameters.AddWithValue("@Value", row["Value"].ToString());
					com.Parameters.AddWithValue("@Description", row["Description"].ToString());
					com.ExecuteNonQuery();
				}

				// Rooms
				table = set.Tables["Rooms"];
				foreach (DataRow row in table.Rows)
				{
					com.CommandText = "INSERT INTO tRooms( Title, Watch, OnlyRegistered, Description ) VALUES( "
						+ "@Title, @Watch, @OnlyRegistered, @Description )";
					com.Parameters.Clear();
					com.Parameters.AddWithValue("@Title", row["Title"].ToString());
					// Only the exact text "true" maps to 1; any other value, including "True",
					// stores 0.
					com.Parameters.AddWithValue("@Watch", row["Watch"].ToString() == "true" ? 1 : 0);
					com.Parameters.AddWithValue("@OnlyRegistered", row["OnlyRegistered"].ToString() == "true" ? 1 : 0);
					com.Parameters.AddWithValue("@Description", row["Description"].ToString());
					com.ExecuteNonQuery();
				}

				// BadWordTypes
				table = set.Tables["BadWordTypes"];
				foreach (DataRow row in table.Rows)
				{
					com.CommandText = "INSERT INTO tBadWordTypes( TypeID, Name ) VALUES( @TypeID, @Name )";
					com.Parameters.Clear();
					com.Parameters.AddWithValue("@TypeID", row["TypeID"].ToString());
					com.Parameters.AddWithValue("@Name", row["Name"].ToString());
					com.ExecuteNonQuery();
				}

				// BanTypes
				table = set.Tables["BanTypes"];
				foreach (DataRow row in table.Rows)
				{
					com.CommandText = "INSERT INTO tBanType( BanTypeID, Name ) VALUES( @BanTypeID, @Name )";
					com.Parameters.Clear();
					com.Parameters.AddWithValue("@BanTypeID", row["BanTypeID"].ToString());
					com.Parameters.AddWithValue("@Name", row["Name"].ToString());
					com.ExecuteNonQuery();
				}

                // User roles
                table = set.Tables["UserRoles"];
                foreach (DataRow row in table.Rows)
                {
                    com.CommandText = "INSERT INTO tUserRoles( Name ) VALUES( @Name )";
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("@Name", row["Name"].ToString());
                    com.ExecuteNonQuery();
                }

                // The fixed inserts below take no parameters, so the last row's parameters are
                // cleared first.
                com.Parameters.Clear();

                // Admin login
                com.CommandText = "INSERT INTO tUsers( Nick, Pass, RoleID, GUID ) VALUES( " 
                    + "'admin', 'admin', 1, '" + Guid.NewGuid().ToString() + "')";
                com.ExecuteNonQuery();

				// Register version info
				com.CommandText = "INSERT INTO tDbInfo( Name, Version ) VALUES( 'Chat80', " + CURRENT_VERSION.ToString() + ")";
				// SelectDatabaseAction later reads this row to choose between Install, Upgrade and
				// nothing.
				com.ExecuteNonQuery();				
			}
			catch
			{
				throw;
			}
			finally
			{
				if (connection != null)
					connection.Close();
			}
		}

		/// <summary>
		/// Reads the SQL script file from the database folder into a string
		/// </summary>
		/// <returns>Returns a string containing the file contents.</returns>
		private string readSqlFile()
		{
			string scriptFile = System.IO.Path.Combine(databaseFolder, "Chat80.dat");			
			StreamReader sr = null;
			try
			{				
				// Encoding.Default is used, so the file is decoded with the platform's default
				// encoding.
				sr = new StreamReader(scriptFile, System.Text.Encoding.Default);
				return sr.ReadToEnd();
			}
			catch(Exception ex)
			{
				// The caught exception's message is appended to a fixed first line, but the
				// exception itself is not kept as InnerException.
				throw new Exception("Error reading SQL script file.\r\n" + ex.Message);
			}
			finally
			{
				if (sr != null)
					sr.Close();
			}
		}

		/// <summary>
		/// Decides what the install button does with the database named in the box. It first checks
		/// INFORMATION_SCHEMA.SCHEMATA through master; if the name is absent, it creates the
		/// database and returns Install. Otherwise it reconnects to that database and reads the
		/// first tDbInfo row. No row gives Install, and a row with the expected trimmed Name and a
		/// lower Version gives Upgrade. Anything else gives Unknown. Exceptions propagate after the
		/// connection is closed.
		/// </summary>
		private EDatabaseActions SelectDatabaseAction()
		{
			EDatabaseActions action = EDatabaseActions.Unknown;
			SqlConnection con = null;

			try
			{
				con = new SqlConnection(createConStr("master"));
				con.Open();

				// Check if the database exists
				SqlCommand com = new SqlCommand("", con);
				com.CommandType = CommandType.Text;
				com.CommandText = "SELECT CATALOG_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE CATALOG_NAME=@CatalogName";
				com.Parameters.AddWithValue("@CatalogName", this.cboDatabases.Text);
				SqlDataReader reader = com.ExecuteReader();
				bool result = reader.HasRows;
				reader.Close();
				com.Parameters.Clear();

				// The early Install return leaves the master connection open; finally closes it.
				if (!result)
				{
					// Create database
					com.CommandText = "CREATE DATABASE [" + this.cboDatabases.Text.Replace("]", "]]") + "]";
					// Any ] in the name is doubled so it stays inside the brackets; a]b becomes
					// [a]]b].
					com.ExecuteNonQuery();
					return EDatabaseActions.Install;
				}
				// The master connection is closed before con is replaced, since finally only sees
				// the newest one.
				con.Close();

				con = new SqlConnection(createConStr(this.cboDatabases.Text));
				con.Open();
				com.CommandText = "SELECT * FROM tDbInfo";
				// The same command moves to the new connection; its parameters were cleared above.
				com.Connection = con;
				SqlDataReader readerVersion = com.ExecuteReader();
				if (readerVersion.Read())
				{
					if (readerVersion["Name"].ToString().Trim() == "Chat80")
					{
						// Convert.ToInt32 throws on a null or non-numeric Version.
						if (CURRENT_VERSION > Convert.ToInt32(readerVersion["Version"]))
							action = EDatabaseActions.Upgrade;
					}
				}
				else
				{
					action = EDatabaseActions.Install;
				}
				readerVersion.Close();
			}
			finally
			{				
				if (con != null)
					con.Close();
			}

			return action;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormDbInstall));
			this.label1 = new System.Windows.Forms.Label();
			this.chkInstallSqlServer = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.groupConStr = new System.Windows.Forms.GroupBox();
			this.btngetdatabases = new System.Windows.Forms.Button();
			this.cboDatabases = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.btnTestConnection = new System.Windows.Forms.Button();
			this.lblPassword = new System.Windows.Forms.Label();
			this.lblLogin = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.txtLoginName = new System.Windows.Forms.TextBox();
			this.radioSqlServer = new System.Windows.Forms.RadioButton();
			this.radioWindows = new System.Windows.Forms.RadioButton();
			this.label4 = new System.Windows.Forms.Label();
			this.cboSqlServers = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnInstall = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.chkUpgrade = new System.Windows.Forms.CheckBox();
			this.groupConStr.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.Color.White;
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.label1.ForeColor = System.Drawing.SystemColors.WindowText;
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(360, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "Chat80 - database installation";
			// 
			// chkInstallSqlServer
			// 
			this.chkInstallSqlServer.Location = new System.Drawing.Point(8, 128);
			this.chkInstallSqlServer.Name = "chkInstallSqlServer";
			this.chkInstallSqlServer.Size = new System.Drawing.Size(224, 24);
			this.chkInstallSqlServer.TabIndex = 1;
			this.chkInstallSqlServer.Text = "Install new SQL Server 2000 database";
			this.chkInstallSqlServer.Click += new System.EventHandler(this.chkInstallSqlServer_Click);
			this.chkInstallSqlServer.CheckedChanged += new System.EventHandler(this.chkInstallSqlServer_CheckedChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 80);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(480, 40);
			this.label2.TabIndex = 2;
			this.label2.Text = "Optionally you can install or upgrade SQL Server 2000 database. Please note: Acces" +
				"s database is installed by default. If you do not want SQL Server database plea" +
				"se click cancel button.";
			// 
			// groupConStr
			// 
			this.groupConStr.Controls.Add(this.btngetdatabases);
			this.groupConStr.Controls.Add(this.cboDatabases);
			this.groupConStr.Controls.Add(this.label5);
			this.groupConStr.Controls.Add(this.btnTestConnection);
			this.groupConStr.Controls.Add(this.lblPassword);
			this.groupConStr.Controls.Add(this.lblLogin);
			this.groupConStr.Controls.Add(this.txtPassword);
			this.groupConStr.Controls.Add(this.txtLoginName);
			this.groupConStr.Controls.Add(this.radioSqlServer);
			this.groupConStr.Controls.Add(this.radioWindows);
			this.groupConStr.Controls.Add(this.label4);
			this.groupConStr.Controls.Add(this.cboSqlServers);
			this.groupConStr.Controls.Add(this.label3);
			this.groupConStr.Location = new System.Drawing.Point(8, 160);
			this.groupConStr.Name = "groupConStr";
			this.groupConStr.Size = new System.Drawing.Size(480, 224);
			this.groupConStr.TabIndex = 3;
			this.groupConStr.TabStop = false;
			this.groupConStr.Text = "Connection string properties";
			this.groupConStr.Visible = false;
			// 
			// btngetdatabases
			// 
			this.btngetdatabases.Location = new System.Drawing.Point(368, 184);
			this.btngetdatabases.Name = "btngetdatabases";
			this.btngetdatabases.Size = new System.Drawing.Size(96, 23);
			this.btngetdatabases.TabIndex = 12;
			this.btngetdatabases.Text = "Get databases";
			this.btngetdatabases.Click += new System.EventHandler(this.btngetdatabases_Click_1);
			// 
			// cboDatabases
			// 
			this.cboDatabases.Location = new System.Drawing.Point(176, 184);
			this.cboDatabases.Name = "cboDatabases";
			this.cboDatabases.Size = new System.Drawing.Size(168, 21);
			this.cboDatabases.TabIndex = 11;
			this.cboDatabases.SelectedIndexChanged += new System.EventHandler(this.cboDatabases_SelectedIndexChanged);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 184);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(160, 32);
			this.label5.TabIndex = 10;
			this.label5.Text = "Select existing or enter new database name";
			// 
			// btnTestConnection
			// 
			this.btnTestConnection.Location = new System.Drawing.Point(368, 144);
			this.btnTestConnection.Name = "btnTestConnection";
			this.btnTestConnection.Size = new System.Drawing.Size(96, 23);
			this.btnTestConnection.TabIndex = 9;
			this.btnTestConnection.Text = "Test connection";
			this.btnTestConnection.Click += new System.EventHandler(this.btnTestConnection_Click);
			// 
			// lblPassword
			// 
			this.lblPassword.Enabled = false;
			this.lblPassword.Location = new System.Drawing.Point(96, 144);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(72, 23);
			this.lblPassword.TabIndex = 8;
			this.lblPassword.Text = "Password";
			// 
			// lblLogin
			// 
			this.lblLogin.Enabled = false;
			this.lblLogin.Location = new System.Drawing.Point(96, 120);
			this.lblLogin.Name = "lblLogin";
			this.lblLogin.Size = new System.Drawing.Size(72, 23);
			this.lblLogin.TabIndex = 7;
			this.lblLogin.Text = "Login name";
			// 
			// txtPassword
			// 
			this.txtPassword.Enabled = false;
			this.txtPassword.Location = new System.Drawing.Point(176, 144);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(168, 20);
			this.txtPassword.TabIndex = 6;
			this.txtPassword.Text = "";
			// 
			// txtLoginName
			// 
			this.txtLoginName.Enabled = false;
			this.txtLoginName.Location = new System.Drawing.Point(176, 120);
			this.txtLoginName.Name = "txtLoginName";
			this.txtLoginName.Size = new System.Drawing.Size(168, 20);
			this.txtLoginName.TabIndex = 5;
			this.txtLoginName.Text = "";
			// 
			// radioSqlServer
			// 
			this.radioSqlServer.Location = new System.Drawing.Point(80, 96);
			this.radioSqlServer.Name = "radioSqlServer";
			this.radioSqlServer.Size = new System.Drawing.Size(224, 24);
			this.radioSqlServer.TabIndex = 4;
			this.radioSqlServer.Text = "SQL Server authentication";
			this.radioSqlServer.CheckedChanged += new System.EventHandler(this.radioSqlServer_CheckedChanged);
			// 
			// radioWindows
			// 
			this.radioWindows.Checked = true;
			this.radioWindows.Location = new System.Drawing.Point(80, 72);
			this.radioWindows.Name = "radioWindows";
			this.radioWindows.Size = new System.Drawing.Size(144, 24);
			this.radioWindows.TabIndex = 3;
			this.radioWindows.TabStop = true;
			this.radioWindows.Text = "Windows authentication";
			this.radioWindows.CheckedChanged += new System.EventHandler(this.radioWindows_CheckedChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 56);
			this.label4.Name = "label4";
			this.label4.TabIndex = 2;
			this.label4.Text = "Connect using";
			// 
			// cboSqlServers
			// 
			this.cboSqlServers.Location = new System.Drawing.Point(176, 24);
			this.cboSqlServers.Name = "cboSqlServers";
			this.cboSqlServers.Size = new System.Drawing.Size(168, 21);
			this.cboSqlServers.TabIndex = 2;
			this.cboSqlServers.DropDown += new System.EventHandler(this.cboSqlServers_DropDown);
			this.cboSqlServers.SelectedIndexChanged += new System.EventHandler(this.cboSqlServers_SelectedIndexChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 24);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(72, 23);
			this.label3.TabIndex = 0;
			this.label3.Text = "SQL Server";
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.Location = new System.Drawing.Point(408, 392);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnInstall
			// 
			this.btnInstall.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnInstall.Enabled = false;
			this.btnInstall.Location = new System.Drawing.Point(328, 392);
			this.btnInstall.Name = "btnInstall";
			this.btnInstall.TabIndex = 7;
			this.btnInstall.Text = "Install";
			this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Top;
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(494, 72);
			this.pictureBox1.TabIndex = 6;
			this.pictureBox1.TabStop = false;
			// 
			// chkUpgrade
			// 
			this.chkUpgrade.Location = new System.Drawing.Point(240, 128);
			this.chkUpgrade.Name = "chkUpgrade";
			this.chkUpgrade.Size = new System.Drawing.Size(224, 24);
			this.chkUpgrade.TabIndex = 9;
			this.chkUpgrade.Text = "Upgrade existing database";
			this.chkUpgrade.Click += new System.EventHandler(this.chkUpgrade_Click);
			this.chkUpgrade.CheckedChanged += new System.EventHandler(this.chkUpgrade_CheckedChanged);
			// 
			// FormDbInstall
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(494, 421);
			this.Controls.Add(this.chkUpgrade);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.btnInstall);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.groupConStr);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.chkInstallSqlServer);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormDbInstall";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Chat80 SQL Server database installation";
			this.Load += new System.EventHandler(this.FormDbInstall_Load);
			this.groupConStr.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private void chkInstallSqlServer_CheckedChanged(object sender, System.EventArgs e)
		{
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();			
		}

		private void FormDbInstall_Load(object sender, System.EventArgs e)
		{

		}

		/// <summary>
		/// Each radio handler acts only when its own button becomes checked, so together the pair
		/// toggles the login controls.
		/// </summary>
		private void radioWindows_CheckedChanged(object sender, System.EventArgs e)
		{
			if (this.radioWindows.Checked)
			{
				this.txtLoginName.Enabled = false;
				this.txtPassword.Enabled = false;
				this.lblLogin.Enabled = false;
				this.lblPassword.Enabled = false;
			}
		}

		private void radioSqlServer_CheckedChanged(object sender, System.EventArgs e)
		{
			if (this.radioSqlServer.Checked)
			{
				this.txtLoginName.Enabled = true;
				this.txtPassword.Enabled = true;
				this.lblLogin.Enabled = true;
				this.lblPassword.Enabled = true;
			}
		}

		/// <summary>
		/// Disables the whole form while it works and re-enables it in finally. An empty database
		/// box defaults to a fixed name before the action is chosen. Install runs the script before
		/// the seed inserts, which need its tables. Unknown closes the form with no changes. Errors
		/// are shown, and the form stays open.
		/// </summary>
		private void btnInstall_Click(object sender, System.EventArgs e)
		{
			this.Enabled = false;

			try
			{
				if (cboDatabases.Text == string.Empty)
					cboDatabases.Text = @"Chat80";

				_connectionString = createConStr(this.cboDatabases.Text);
				EDatabaseActions action = SelectDatabaseAction();
				if (action == EDatabaseActions.Install)
				{
					installDatabase();
					insertValues();
				}
				else if (action == EDatabaseActions.Upgrade)
				{
                    return;
				}
				// Mono ignores Close on a disabled form.
				this.Enabled = true;
				this.Close();
			}
			catch(Exception exc)
			{
				MessageBox.Show(exc.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				this.Enabled = true;
			}
		}

		/// <summary>
		/// Uses the typed database name, so the name must already exist for the test to pass; an
		/// empty name tests the server login alone.
		/// </summary>
		private void btnTestConnection_Click(object sender, System.EventArgs e)
		{
			try
			{
				SqlConnection con = new SqlConnection(createConStr(this.cboDatabases.Text));
				con.Open();
				con.Close();
				MessageBox.Show(this, "Test connection succeeded.", "Chat80 Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		private void cboSqlServers_DropDown(object sender, System.EventArgs e)
		{
		}

		private void cboDatabases_SelectedIndexChanged(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// A different server makes the listed databases stale; they reload only through the Get
		/// databases button.
		/// </summary>
		private void cboSqlServers_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			cboDatabases.Items.Clear();
		}

		private void btngetdatabases_Click(object sender, System.EventArgs e)
		{
		}

		private void btngetdatabases_Click_1(object sender, System.EventArgs e)
		{
			RefreshDatabases();
		}

		private void chkUpgrade_CheckedChanged(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Clicking one checkbox sets the other to the opposite state, so exactly one is checked
		/// after any click. Setting Checked does not raise the other's Click, so the group and
		/// button follow only the clicked box.
		/// </summary>
		private void chkInstallSqlServer_Click(object sender, System.EventArgs e)
		{
			if (this.chkInstallSqlServer.Checked)
			{
				groupConStr.Visible = true;
				btnInstall.Enabled = true;
				this.chkUpgrade.Checked = false;
			}
			else
			{
                groupConStr.Visible = false;
                btnInstall.Enabled = false;
				this.chkUpgrade.Checked = true;
			}
		}

		/// <summary>
		/// Mirrors the handler above, with the two checkboxes swapped.
		/// </summary>
		private void chkUpgrade_Click(object sender, System.EventArgs e)
		{
			if (this.chkUpgrade.Checked)
			{
				groupConStr.Visible = true;
				btnInstall.Enabled = true;
				this.chkInstallSqlServer.Checked = false;
			}
			else
			{
                groupConStr.Visible = false;
                btnInstall.Enabled = false;
				this.chkInstallSqlServer.Checked = true;
			}
		}
	}
}
