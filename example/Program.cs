// Example: scans the files named on the command line with the database in av/ of the working folder,
// then, given an update server, updates that database from it.
// Usage: mono Example.exe [--update-server <address>] <file>...
using System;
using POPconAV;

class Example
{
	static void Main(string[] args)
	{
		int first = 0;
		if(args.Length > 1 && args[0] == "--update-server")
		{
			AVEngine.update_server_url = args[1];
			first = 2;
		}

		AVEngine engine = new AVEngine();
		engine.Load_Engine();
		for(int i = first; i < args.Length; i++)
		{
			bool infected;
			string virusname;
			engine.Scan_file(args[i], out infected, out virusname);
			Console.WriteLine(args[i] + ": " + (infected ? virusname : "clean"));
		}
		Console.WriteLine("database date: " + engine.current_version_date());

		if(first == 2)
		{
			if(engine.Check_for_DB_Updates())
			{
				engine.Perform_DB_Updates();
				engine.Load_Engine();
				Console.WriteLine("updated, database date: " + engine.current_version_date());
			}
			else Console.WriteLine("no updates");
		}
		engine.Unload_Engine();
	}
}
