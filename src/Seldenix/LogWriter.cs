/*
 * Appends timestamped, thread-tagged lines to internals.log next to the running assembly, and
 * trims it to its most recent lines at most once an hour. All writes share one lock, so concurrent
 * threads neither interleave lines nor trim the file twice.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;


using System.Security.Permissions;
using Microsoft.Win32;
using System.Diagnostics;

namespace Seldenix
{
	public class LogWriter
	{

		static object debug_fileLock = new object();
		static DateTime debug_last_time_shortened = System.DateTime.Now;

		public static void debuglog( string whattolog )
		{
			string debuglogfilename = "\\internals.log";
			int numlinestokeep = 10000;
			string logtext = whattolog;
			// Prefixes the thread name and ": " unless already present; the main thread and
			// unnamed threads give just ": ".
			if(false == logtext.IndexOf(ThreadName()+": ").Equals(0))
			{logtext = ThreadName()+": " + logtext;};			
			
			lock(debug_fileLock)
			try
			{
				string ldir 	= Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				string logfile 	= ldir + debuglogfilename;
				string backupfile 	= logfile + ".old";

				// The hour counts from type initialisation or the last trim, so the first trim
				// comes on the first call an hour after start.
				if((System.DateTime.Now-debug_last_time_shortened).TotalHours < 1)
				{

					// common case, just append

					if (!Directory.Exists(ldir))	Directory.CreateDirectory(ldir);
					if (!File.Exists(logfile))		File.CreateText(logfile).Close();

					using( var w = File.AppendText( logfile ))
					{
						w.Write( DateTime.Now.ToString()+": " + logtext + Environment.NewLine );
						w.Flush();
						w.Close();
					}
				}else
				{
					// special case, shorten!

					debug_last_time_shortened = System.DateTime.Now;

					if (!Directory.Exists(ldir))	Directory.CreateDirectory(ldir);
					if (!File.Exists(logfile))		File.CreateText(logfile).Close();
					if (File.Exists(backupfile)) 	File.Delete(backupfile);

					// The log moves to .old, and a fresh log receives only its tail.
					File.Move(logfile, backupfile);

					File.CreateText(logfile).Close();


					int linesinbackup = 0;
					using(StreamReader s = new StreamReader(backupfile))
					while(s.ReadLine() != null)
						linesinbackup++;


					using( var w = File.AppendText( logfile ))
					{
						int count=0;
						using(StreamReader s = new StreamReader(backupfile))
						{
							string read_line;
							while((read_line =s.ReadLine()) != null)
							{
								// With 12000 lines, counts 2001 to 11999 are copied, 9999 lines,
								// and the new entry makes 10000.
								if(count>(linesinbackup-numlinestokeep))	w.WriteLine(read_line);
								count++;
							}
						s.Close();
						}

						try{File.Delete(backupfile);} // windows is so slow in file operations - it resulted in an unexpected exception from time to time
						catch
						{
							Thread.Sleep(500);
							try{File.Delete(backupfile);}
							catch{}
						}

						// all done - write current log text to file


						w.WriteLine( DateTime.Now.ToString()+": " + logtext);
						w.Flush();
						w.Close();
					}
				}
			}
			catch(IOException e){EventLog.WriteEntry( "POPconService", "Error trying to log \""+whattolog+"\": "+e.ToString());}
		}

		private static string ThreadName()
		{
			if( Thread.CurrentThread.Name == "Main Thread" )
				return "";
			else
				return Thread.CurrentThread.Name;

		}
		/// <summary>
		/// Drops every character below code 32, including CR, LF and tab.
		/// </summary>
		public string no_cr(string instr)
		{
			string outstr="";
			for(int i = 0; i< instr.Length; i++)
				if(instr[i]>=32)
					outstr = outstr + instr[i];

			return outstr;

		}
		public LogWriter()
		{
			
			
		}

		
	}
}
