// Stands in for the DBGrep SQL Server locator. It asks the SQL Server Browser service of this
// machine for its instances with the SQL Server Resolution Protocol (CLNT_UCAST_EX on UDP 1434).
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DBGrep
{
	public class SqlLocator
	{
		/// <summary>
		/// Returns one name per instance that answers within about a second: the server name,
		/// with \INSTANCE added unless it is the default instance. Null when nothing answers.
		/// </summary>
		public static string[] GetServers()
		{
			ArrayList servers = new ArrayList();
			using (UdpClient client = new UdpClient())
			{
				IPEndPoint browser = new IPEndPoint(IPAddress.Loopback, 1434);
				client.Send(new byte[] { 0x03 }, 1, browser);
				DateTime end = DateTime.Now.AddSeconds(1);
				while (DateTime.Now < end)
				{
					byte[] reply;
					try
					{
						client.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
						reply = client.Receive(ref browser);
					}
					catch (SocketException)
					{
						break;
					}
					// SVR_RESP: 0x05, a 2-byte little-endian length, then the records, each ending in ";;"
					if (reply.Length < 3 || reply[0] != 0x05)
						continue;
					int length = Math.Min(reply[1] | reply[2] << 8, reply.Length - 3);
					string text = Encoding.ASCII.GetString(reply, 3, length);
					foreach (string record in text.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
					{
						Hashtable fields = new Hashtable();
						string[] parts = record.Split(';');
						for (int i = 0; i + 1 < parts.Length; i += 2)
							fields[parts[i]] = parts[i + 1];
						string name = (string)fields["ServerName"];
						string instance = (string)fields["InstanceName"];
						if (name == null)
							continue;
						if (instance != null && instance != "MSSQLSERVER")
							name += @"\" + instance;
						if (!servers.Contains(name))
							servers.Add(name);
					}
				}
			}
			return servers.Count == 0 ? null : (string[])servers.ToArray(typeof(string));
		}
	}
}
