// Stand-in for the update server, which can't be had here: serves the ClamAV database in one folder
// over HTTP on 127.0.0.1, as versions.xml (made anew for each request) and <file>.dat (the bytes of <file>).
// Usage: mono UpdateServer.exe <port> <folder>
using System;
using System.IO;
using System.Net;
using Seldenix;

public class UpdateServer
{
	public static void Main(string[] args)
	{
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
		listener.Start();
		while(true)
		{
			HttpListenerContext context = listener.GetContext();
			string name = Path.GetFileName(context.Request.Url.AbsolutePath);
			string file = Path.Combine(args[1], name.Substring(0, Math.Max(0, name.Length - 4)));
			byte[] body = null;
			if(name == "versions.xml")
			{
				string versions = Path.GetTempFileName();
				ClamAV_DB_Version.Write_to_file(ClamAV_DB_Version.Read_from_local_DB(args[1]), versions);
				body = File.ReadAllBytes(versions);
				File.Delete(versions);
			}
			else if(name.EndsWith(".dat") && File.Exists(file))
				body = File.ReadAllBytes(file);

			if(body == null) context.Response.StatusCode = 404;
			else context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
	}
}
