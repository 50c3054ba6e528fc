using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chat80CustomInstaller.Tests
{
	/// <summary>
	/// Drives the database dialog as a user would: one timer closes every message box and keeps
	/// its caption, another runs the steps once on the shown dialog. The SQL Server stand-in runs
	/// with this login (tests/run starts it).
	/// </summary>
	static class DialogDriver
	{
		public const string Login = "sa";
		public const string Password = "Chat80-test";
		public static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

		/// <summary>
		/// Calls show, which opens the dialog modally, and runs steps on it. Captions holds the
		/// boxes shown during the steps. Returns whether the steps closed the dialog; one they
		/// leave open is closed afterwards.
		/// </summary>
		public static bool Run(Action show, Action<FormDbInstall> steps, List<string> captions)
		{
			bool closed = true, running = false;
			Exception failure = null;
			Timer closer = new Timer(), stepper = new Timer();
			closer.Interval = stepper.Interval = 100;
			closer.Tick += delegate
			{
				foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
				{
					if (running)
						captions.Add(box.Text);
					box.Close();
				}
			};
			stepper.Tick += delegate
			{
				FormDbInstall form = Application.OpenForms.OfType<FormDbInstall>().FirstOrDefault(f => f.Visible);
				if (form == null)
					return;
				stepper.Stop();
				running = true;
				try
				{
					steps(form);
				}
				catch (Exception ex)
				{
					failure = ex;
				}
				running = false;
				if (form.Visible)
				{
					closed = false;
					form.Close();
				}
			};
			closer.Start();
			stepper.Start();
			try
			{
				show();
			}
			finally
			{
				closer.Dispose();
				stepper.Dispose();
			}
			if (failure != null)
				ExceptionDispatchInfo.Capture(failure).Throw();
			return closed;
		}

		public static bool Run(Action<FormDbInstall> steps, List<string> captions)
		{
			return Run(delegate { new FormDbInstall(DataFolder).ShowDialog(); }, steps, captions);
		}

		public static T Get<T>(FormDbInstall form, string field)
		{
			return (T)typeof(FormDbInstall).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		public static void Click(FormDbInstall form, string handler)
		{
			typeof(FormDbInstall).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
		}

		/// <summary>Picks SQL Server authentication with the stand-in's login.</summary>
		public static void SignIn(FormDbInstall form, string password)
		{
			Get<RadioButton>(form, "radioSqlServer").Checked = true;
			Get<TextBox>(form, "txtLoginName").Text = Login;
			Get<TextBox>(form, "txtPassword").Text = password;
		}
	}
}
