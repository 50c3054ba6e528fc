// Does the setup host's part: runs the custom action with the parameters typed as key=value
// (vdir=chat80 dir=/path), its Install, or its Uninstall when the first argument is /u.
using System;
using System.Collections;
using System.Configuration.Install;
using Chat80CustomInstaller;

namespace InstallHost
{
	class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Chat80Installer installer = new Chat80Installer();
			installer.Context = new InstallContext();
			foreach (string arg in args)
			{
				int split = arg.IndexOf('=');
				if (split > 0)
					installer.Context.Parameters[arg.Substring(0, split)] = arg.Substring(split + 1);
			}

			if (args.Length > 0 && args[0] == "/u")
				installer.Uninstall(new Hashtable());
			else
				installer.Install(new Hashtable());
		}
	}
}
