/*
 * Wraps one ClamAV engine and keeps its signature database current. Load_Engine builds the engine
 * from every database file in the av folder, and skips the work while an engine loaded less than
 * 20 minutes ago is still held; Scan_file uses whatever engine is held. Check_for_DB_Updates and
 * Perform_DB_Updates both fetch versions.xml, read it through ClamAV_DB_Version and compare it
 * with the headers and hashes of the local files. Perform_DB_Updates unloads the engine first, so
 * Load_Engine must run again before the next scan.
 */
using System;
using System.Linq;
using ClamAV.Managed;
using System.Net;
using System.IO;
using System.Threading;
using Seldenix;


namespace POPconAV
{
    public class AVEngine
    {
    	// reloading of ClamAv-Engine is roughly every 20 Minutes
		// not reloading the engine results in consumption of very high amounts of ram (about 300+mb, was 500+mb before clamav 0.98)


    	private ClamAV.Managed.ClamEngine cl_engine;
		/// <summary>
		/// Starts a day in the past so the first age check never blocks; it is set before each load
		/// attempt, and a failed load leaves cl_engine null, which forces a full load on the next
		/// call whatever this time says.
		/// </summary>
		private DateTime last_engine_load = DateTime.Now.AddDays(-1);

		public static string update_server_url = "http://updates.example/updates3/";	// versions.xml and <part>.dat are fetched from here

        public AVEngine()
        {
        	
			cl_engine = null;
			
        }
        ~AVEngine()
        {

			if(cl_engine != null){cl_engine.Dispose();cl_engine = null;};

        }

        public void Load_Engine()
        {
			
			if(cl_engine != null)	// may be already loaded
			{
				// With an engine loaded, say, 12 minutes ago the call returns at once; at 20
				// minutes or more the old engine is disposed and rebuilt from the current av
				// files.
				if((DateTime.Now - last_engine_load).TotalMinutes < 20)	// do not reload every time!
				{
				return;
				}
			}
			last_engine_load = System.DateTime.Now;

			if(cl_engine != null){Unload_Engine();};
				try{
					cl_engine = new ClamAV.Managed.ClamEngine();
	            }	  
				catch
				{
					// On either failure the half-built engine is disposed and nulled so the next
					// Load_Engine starts over; the original exception is replaced by a generic
					// one.
					if(cl_engine != null){cl_engine.Dispose();cl_engine = null;};
					throw new Exception("could not load antivirus engine");
				}      
	            
				try{
					cl_engine.LoadDatabase("av"); // load whole directory
	            }
				catch
				{
					if(cl_engine != null){cl_engine.Dispose();cl_engine = null;};
					throw new Exception("could not load antivirus database");
				}

        }

        public void Unload_Engine()
        {
			if(cl_engine != null)
			{
				try
				{
					cl_engine.Dispose();
					cl_engine = null;
		            }
				catch
				{
					if(cl_engine != null){cl_engine = null;};
					throw new Exception("could not unload antivirus engine");
				}
			}
		}

        /// <summary>
        /// Needs a loaded engine, as cl_engine is used without a null check; infected is true only
        /// for a VIRUS result, so errors and clean results both give false.
        /// </summary>
        public void Scan_file(string filename, out bool infected, out string virusname)
        {
			
            ScanResult result = cl_engine.ScanFile(filename, ScanOptions.STDOPT, out virusname);

			infected = ScanResult.VIRUS == result;

        }

      


		/// <summary>
		/// The download lands in localfilename plus .new and replaces the old file only if its hash
		/// matches; the finally removes any leftover .new. If hashing fails, getLocalVersion gives
		/// null, the comparison fails and the old file stays. A null sha256, as for versions.xml,
		/// skips the check; the expected hash must be lowercase hex.
		/// </summary>
		private static void download_file(string remotefilename, string localfilename, string sha256 = null)
		{
			LogWriter.debuglog("downloading file "+localfilename+" from "+remotefilename );

			string newfilename = localfilename+".new";	// the old file is replaced only by a complete download that matches sha256
			try{
			using(WebClient client = new WebClient())
			client.DownloadFile(
				new Uri(update_server_url+remotefilename), 
                                                        newfilename);
			if(sha256 != null && ClamAV_DB_Version.getLocalVersion(newfilename)?.SHA256 != sha256)
				throw new Exception("downloaded file does not match its SHA256 in versions.xml");

			DeleteIfExists(localfilename);
			File.Move(Path.GetFullPath(newfilename), Path.GetFullPath(localfilename));
			}finally{DeleteIfExists(newfilename);}

        }


		/// <summary>
		/// Maps a part name to both files, e.g. main.cvd fetches main.cvd.dat into av\main.cvd;
		/// failures are logged and swallowed so the other parts still update.
		/// </summary>
		private void Update_partdb(string partname, int version, string sha256)
		{
			try{
			download_file(partname+".dat", 
				"av\\"+partname, sha256);
			}catch{LogWriter.debuglog("downloading file failed!");}
		}

		public DateTime current_version_date()
		{
			ClamAV_DB_Version currentversion = ClamAV_DB_Version.Read_from_local_DB("av");
			DateTime date = currentversion.MainDate;
			if(currentversion.DailyDate > date) // daily is newer than main?
			{
				date = currentversion.DailyDate;
			}
			if(currentversion.BytecodeDate > date) // byte code is newer than main?
			{
				date = currentversion.BytecodeDate;
			}
			return date;
		
		}

		

		private static void DeleteIfExists(string filename)
		{
			try{filename = Path.GetFullPath(filename); if(File.Exists(filename))File.Delete(filename);}catch{} // as this function is just called before overwriting files, just ignore exception
		
		}

		public bool Check_for_DB_Updates()
		{
			try{
			LogWriter.debuglog("Check_for_DB_Updates "+Directory.GetCurrentDirectory());
			Directory.CreateDirectory("av");
				 
			// download current version from update server
			ClamAV_DB_Version currentversion = ClamAV_DB_Version.Read_from_local_DB("av");


			download_file("versions.xml", "av\\remoteversions.xml");
			ClamAV_DB_Version remoteversion = ClamAV_DB_Version.Read_from_file("av\\remoteversions.xml");
			DeleteIfExists("av\\remoteversions.xml");
			// True when any version number or hash differs, e.g. only a new daily version; any
			// exception, including a failed download of versions.xml, reports no update.
			return !(
					(remoteversion.MainVersion == currentversion.MainVersion) &&
					(remoteversion.DailyVersion == currentversion.DailyVersion) &&
					(remoteversion.BytecodeVersion == currentversion.BytecodeVersion) &&
					(remoteversion.MainSHA256 == currentversion.MainSHA256) &&
					(remoteversion.DailySHA256 == currentversion.DailySHA256) &&
					(remoteversion.ByteccodeSHA256 == currentversion.ByteccodeSHA256));

				}
			catch(Exception )
			{
				return false;
			}
		}

		

		public void Perform_DB_Updates()
		{
			try{

			Unload_Engine();	// release ram

			ClamAV_DB_Version currentversion = ClamAV_DB_Version.Read_from_local_DB("av");

			download_file("versions.xml", "av\\remoteversions.xml");
			ClamAV_DB_Version remoteversion = ClamAV_DB_Version.Read_from_file("av\\remoteversions.xml");
			DeleteIfExists("av\\remoteversions.xml");

			// A part is fetched only when its number or hash differs from versions.xml, so
			// unchanged parts are not downloaded again.
			if(
			(currentversion.MainVersion != remoteversion.MainVersion) ||
			(currentversion.MainSHA256 != remoteversion.MainSHA256)
			)
			{
			Update_partdb("main.cvd", remoteversion.MainVersion, remoteversion.MainSHA256);
			}

			if(
			(currentversion.DailyVersion != remoteversion.DailyVersion) ||
			(currentversion.DailySHA256 != remoteversion.DailySHA256)
			)
			{
			Update_partdb("daily.cld", remoteversion.DailyVersion, remoteversion.DailySHA256);
			}

			if(
			(currentversion.BytecodeVersion != remoteversion.BytecodeVersion) ||
			(currentversion.ByteccodeSHA256 != remoteversion.ByteccodeSHA256)
			)
			{
			Update_partdb("bytecode.cld", remoteversion.BytecodeVersion, remoteversion.ByteccodeSHA256);
			}

			}
			catch(Exception e)	// something went wrong!
			{
			LogWriter.debuglog("Exception in Perform_DB_Updates "+e.ToString());
			// After logging, waits 30 seconds before returning.
			Thread.Sleep(30000); // hold on
			}

		}


    }
}
