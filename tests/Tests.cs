/*
 * Runs NUnit tests of POPconAV's engine loading and scanning, database-header reading,
 * versions.xml writing and reading, logging, and updating from a server. A one-time setup starts
 * UpdateServer on a background thread, serving the shared srv folder on a free loopback port.
 * Before each test a fresh temporary folder with an av subfolder becomes the working directory,
 * srv is emptied, and AVEngine.update_server_url points at that server. Teardown leaves the folder
 * and deletes it. Signature databases come from MakeCld, which hashes sample files and packs the
 * result with a make-cld bash script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using NUnit.Framework;
using POPconAV;
using Seldenix;

namespace POPconAV.Tests
{
	[TestFixture]
	public class Tests
	{
		/// <summary>
		/// dir is the per-test working folder; srv is the folder the server serves, shared by all
		/// tests and emptied in each setup.
		/// </summary>
		string dir, srv;
		string server_url;

		[OneTimeSetUp]
		public void Start_update_server()
		{
			srv = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(srv);
			// Binding port 0 lets the system choose a free port; the listener is stopped again so
			// that UpdateServer can bind the same number.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
			free.Stop();
			// UpdateServer.Main loops forever, so it runs on a background thread that does not
			// keep the test process alive.
			Thread server = new Thread(() => UpdateServer.Main(new string[] { port, srv }));
			server.IsBackground = true;
			server.Start();
			server_url = "http://127.0.0.1:" + port + "/";
			// Polls up to 50 times, 100 ms apart (about 5 seconds); if the server never answers,
			// setup still finishes.
			for(int i = 0; i < 50 && !Reachable(); i++) Thread.Sleep(100);
		}

		bool Reachable()
		{
			// versions.xml is served even from an empty folder, so any download means the listener
			// is up; every exception, a 404 included, counts as not reachable.
			try{new WebClient().DownloadData(server_url + "versions.xml"); return true;}
			catch{return false;}
		}

		[SetUp]
		public void Make_working_folder()
		{
			dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(Path.Combine(dir, "av"));
			// Relative paths such as av/daily.cld, used by the tests and the engine, resolve
			// inside this folder.
			Directory.SetCurrentDirectory(dir);
			// srv outlives each test, so files one test put there are removed before the next.
			foreach(string f in Directory.GetFiles(srv)) File.Delete(f);
			AVEngine.update_server_url = server_url;
		}

		[TearDown]
		public void Remove_working_folder()
		{
			// Moving back first keeps later relative paths from pointing into the deleted folder.
			Directory.SetCurrentDirectory(TestContext.CurrentContext.TestDirectory);
			Directory.Delete(dir, true);
		}

		// a harmless file, and an unsigned .cld whose signatures match the named files
		static string Sample(string name)
		{
			// The name is part of the content, so every sample has its own MD5 and signature.
			File.WriteAllText(name, "sample " + name + "\n");
			return name;
		}

		static void MakeCld(string cld, int version, params string[] matched)
		{
			// Each line is an .hdb hash signature, lowercase MD5 hex, size, name; for a.txt, whose
			// content "sample a.txt\n" is 13 bytes, it ends ":13:Test.a.txt". The matched files
			// must already exist, so callers make them with Sample or reuse one made earlier.
			string hdb = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".hdb");
			using(StreamWriter w = new StreamWriter(hdb))
			foreach(string f in matched)
				using(var s = File.OpenRead(f))
					w.WriteLine(BitConverter.ToString(MD5.Create().ComputeHash(s)).Replace("-", "").ToLower() + ":" + s.Length + ":Test." + f);
			string script = Path.Combine(TestContext.CurrentContext.TestDirectory, "make-cld");
			// The hdb file is deleted before the exit code is checked, so a failing script leaves
			// no temporary file.
			Process p = Process.Start(new ProcessStartInfo("bash", script + " " + cld + " " + version + " " + hdb) { UseShellExecute = false });
			p.WaitForExit();
			File.Delete(hdb);
			Assert.AreEqual(0, p.ExitCode);
		}

		static string Scan(AVEngine engine, string file)
		{
			bool infected;
			string virusname;
			engine.Scan_file(file, out infected, out virusname);
			return infected ? virusname : "clean";
		}

		[Test]
		public void Scan_file_finds_what_a_signature_matches()
		{
			MakeCld("av/daily.cld", 1, Sample("a.txt"));
			AVEngine engine = new AVEngine();
			engine.Load_Engine();
			// Only the start of the reported name is compared.
			StringAssert.StartsWith("Test.a.txt", Scan(engine, "a.txt"));
			Assert.AreEqual("clean", Scan(engine, Sample("b.txt")));
		}

		[Test]
		public void Load_Engine_does_not_reload_within_20_minutes_but_after_Unload_Engine()
		{
			MakeCld("av/daily.cld", 1, Sample("a.txt"));
			AVEngine engine = new AVEngine();
			engine.Load_Engine();
			// A second Load_Engine straight after the first is expected to keep the version 1
			// signatures, so b.txt still scans clean until Unload_Engine.
			MakeCld("av/daily.cld", 2, Sample("b.txt"));
			engine.Load_Engine();
			Assert.AreEqual("clean", Scan(engine, "b.txt"));

			engine.Unload_Engine();
			engine.Load_Engine();
			StringAssert.StartsWith("Test.b.txt", Scan(engine, "b.txt"));
			Assert.AreEqual("clean", Scan(engine, "a.txt"));
		}

		[Test]
		public void Load_Engine_reports_a_database_it_cannot_load()
		{
			// A header with no fields after the magic text is expected to make loading fail with
			// this exact message.
			File.WriteAllText("av/daily.cld", "ClamAV-VDB:broken");
			Exception e = Assert.Throws<Exception>(() => new AVEngine().Load_Engine());
			Assert.AreEqual("could not load antivirus database", e.Message);
		}

		[Test]
		public void Read_from_local_DB_reads_the_headers()
		{
			// The header holds the date as hour-minute with a UTC offset, then the version; 9-05
			// at +0100 is 08:05 UTC, as checked below, and 14-32 at -0400 is 18:32 UTC.
			File.WriteAllText("av/daily.cld", "ClamAV-VDB:24 Dec 2026 9-05 +0100:27000:10:90:md5:x:builder:1");
			File.WriteAllText("av/main.cvd", "ClamAV-VDB:16 Sep 2021 14-32 -0400:62:20:90:md5:x:builder:1");
			File.WriteAllText("av/bytecode.cld", "ClamAV-VDB:1 Jan 2026 0-00 +0000:335:1:90:md5:x:builder:1");

			ClamAV_DB_Version v = ClamAV_DB_Version.Read_from_local_DB("av");
			Assert.AreEqual(27000, v.DailyVersion);
			Assert.AreEqual(62, v.MainVersion);
			Assert.AreEqual(335, v.BytecodeVersion);
			Assert.AreEqual(new DateTime(2026, 12, 24, 8, 5, 0), v.DailyDate.ToUniversalTime());
			Assert.AreEqual(new DateTime(2021, 9, 16, 18, 32, 0), v.MainDate.ToUniversalTime());
			Assert.AreEqual(v.DailyDate, v.LastUpdate);
			Assert.AreEqual("39e27a49b0f192b1323a0fd49127d7ea2b529ae5b29da2203601b9a89a1d297c", v.MainSHA256);
			Assert.AreEqual(v.DailyDate, new AVEngine().current_version_date());
		}

		[Test]
		public void Read_from_local_DB_stops_without_daily_cld()
		{
			// With only main.cvd present, main's values are expected to stay at their defaults.
			File.WriteAllText("av/main.cvd", "ClamAV-VDB:16 Sep 2021 14-32 -0400:62:20:90:md5:x:builder:1");
			ClamAV_DB_Version v = ClamAV_DB_Version.Read_from_local_DB("av");
			Assert.AreEqual(0, v.MainVersion);
			Assert.AreEqual(new DateTime(2000, 1, 1), v.MainDate);
			Assert.AreEqual("", v.MainSHA256);
		}

		[Test]
		public void Write_to_file_and_Read_from_file_round_trip()
		{
			ClamAV_DB_Version v = new ClamAV_DB_Version { DailyVersion = 27000, DailySHA256 = "ab12", DailyDate = new DateTime(2026, 12, 24) };
			// The same path string is used to write and to read, so the round trip holds however
			// the backslash is resolved.
			ClamAV_DB_Version.Write_to_file(v, "av\\versions.xml");
			ClamAV_DB_Version read = ClamAV_DB_Version.Read_from_file("av\\versions.xml");
			Assert.AreEqual(27000, read.DailyVersion);
			Assert.AreEqual("ab12", read.DailySHA256);
			Assert.AreEqual(new DateTime(2026, 12, 24), read.DailyDate);

			// A file that does not exist is expected to give defaults instead of an exception.
			ClamAV_DB_Version missing = ClamAV_DB_Version.Read_from_file("av\\missing.xml");
			Assert.AreEqual(0, missing.DailyVersion);
			Assert.AreEqual(new DateTime(2000, 1, 1), missing.LastUpdate);
		}

		[Test]
		public void debuglog_appends_to_internals_log_beside_the_program()
		{
			// The GUIDs make both lines unique, so they are found even in a log that holds earlier
			// runs.
			string first = "first " + Guid.NewGuid(), second = "second " + Guid.NewGuid();
			LogWriter.debuglog(first);
			LogWriter.debuglog(second);
			string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(LogWriter).Assembly.Location), "internals.log"));
			StringAssert.Contains(first, log);
			StringAssert.Contains(second, log);
			// Carriage returns, newlines and tabs are expected to vanish: "a\r\nb c\t" gives "ab
			// c".
			Assert.AreEqual("ab c", new LogWriter().no_cr("a\r\nb c\t"));
		}

		[Test]
		public void Check_for_DB_Updates_compares_with_the_server()
		{
			// The server's daily.cld is version 2 and the local one version 1; the second MakeCld
			// reuses a.txt made by the first.
			MakeCld(Path.Combine(srv, "daily.cld"), 2, Sample("a.txt"));
			MakeCld("av/daily.cld", 1, "a.txt");
			AVEngine engine = new AVEngine();
			Assert.IsTrue(engine.Check_for_DB_Updates());

			// Once both copies match there is nothing to update, and the downloaded
			// remoteversions.xml must not be left in av.
			File.Copy(Path.Combine(srv, "daily.cld"), "av/daily.cld", true);
			Assert.IsFalse(engine.Check_for_DB_Updates());
			Assert.IsFalse(File.Exists("av/remoteversions.xml"));

			// Nothing listens on loopback port 1; with no local daily.cld either, a failed check
			// must return false, not throw.
			AVEngine.update_server_url = "http://127.0.0.1:1/";
			File.Delete("av/daily.cld");
			Assert.IsFalse(engine.Check_for_DB_Updates());
		}

		[Test]
		public void Perform_DB_Updates_downloads_the_parts_that_differ()
		{
			// Only daily.cld differs (1 against 2); main.cvd is the same on both sides, and its
			// write time is set back to 2001 so that a download would show as a changed time.
			MakeCld("av/daily.cld", 1, Sample("a.txt"));
			MakeCld(Path.Combine(srv, "daily.cld"), 2, Sample("b.txt"));
			File.WriteAllText("av/main.cvd", "ClamAV-VDB:16 Sep 2021 14-32 -0400:62:20:90:md5:x:builder:1");
			File.Copy("av/main.cvd", Path.Combine(srv, "main.cvd"));
			File.SetLastWriteTime("av/main.cvd", new DateTime(2001, 1, 1));

			AVEngine engine = new AVEngine();
			engine.Perform_DB_Updates();
			Assert.AreEqual(new DateTime(2001, 1, 1), File.GetLastWriteTime("av/main.cvd"));
			Assert.AreEqual(2, ClamAV_DB_Version.Read_from_local_DB("av").DailyVersion);

			File.Delete("av/main.cvd");	// a self-made main.cvd can't be loaded
			engine.Load_Engine();
			StringAssert.StartsWith("Test.b.txt", Scan(engine, "b.txt"));
			Assert.AreEqual("clean", Scan(engine, "a.txt"));

			// a part that can't be had, or that differs from its SHA256 in versions.xml, leaves the old one
			string updates = Directory.CreateDirectory(Path.Combine(dir, "updates")).FullName;
			// The file URI makes versions.xml and daily.cld.dat come from this folder. The listed
			// hash "ab12" fits no file, so the first update finds no daily.cld.dat, and the second
			// finds one that fails the hash; both times the old daily.cld must stay, and no .new
			// file may remain.
			ClamAV_DB_Version.Write_to_file(new ClamAV_DB_Version { DailyVersion = 3, DailySHA256 = "ab12" }, Path.Combine(updates, "versions.xml"));
			AVEngine.update_server_url = new Uri(updates + "/").AbsoluteUri;
			string daily = File.ReadAllText("av/daily.cld");
			engine.Perform_DB_Updates();
			Assert.AreEqual(daily, File.ReadAllText("av/daily.cld"));
			MakeCld(Path.Combine(updates, "daily.cld.dat"), 3, "a.txt");
			engine.Perform_DB_Updates();
			Assert.AreEqual(daily, File.ReadAllText("av/daily.cld"));
			Assert.IsFalse(File.Exists("av/daily.cld.new"));
		}
	}
}
