/*
 * Describes a ClamAV database as one record of version, date and SHA256 for each of the main,
 * daily and bytecode parts. The record is filled either by deserializing an XML file such as
 * versions.xml, or by reading the colon-separated header line of each local database file and
 * hashing the whole file. Failures do not throw: missing or unreadable input yields a default
 * record with zero versions and empty hashes, or a null header.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;



namespace Seldenix
{
	public class ClamAV_DB_Version
	{
		public DateTime LastUpdate;
		public Int32		MainVersion;
		public Int32		DailyVersion;
		public Int32		BytecodeVersion;
		public DateTime	MainDate;
		public DateTime	DailyDate;
		public DateTime	BytecodeDate;
		public string	MainSHA256;
		public string	DailySHA256;
		public string	ByteccodeSHA256;

		public ClamAV_DB_Version()
		{
			Initialize();
		}

		public ClamAV_DB_Version(ClamAV_DB_Version copyfrom)
		{
			Initialize();

			LastUpdate			= copyfrom.LastUpdate;
			MainVersion			= copyfrom.MainVersion;
			DailyVersion		= copyfrom.DailyVersion;
			BytecodeVersion		= copyfrom.BytecodeVersion;
			MainDate			= copyfrom.MainDate;
			DailyDate			= copyfrom.DailyDate;
			BytecodeDate		= copyfrom.BytecodeDate;
			MainSHA256			= copyfrom.MainSHA256;
			DailySHA256			= copyfrom.DailySHA256;
			ByteccodeSHA256		= copyfrom.ByteccodeSHA256;


		}


		/// <summary>
		/// Defaults shared by both constructors and by failed reads, so the XML reader never
		/// returns null.
		/// </summary>
		private void Initialize()
		{
			LastUpdate		= new DateTime(2000, 1, 1);
			MainVersion		= 0;
			DailyVersion	= 0;
			BytecodeVersion = 0;
			MainDate		= new DateTime();
			DailyDate		= new DateTime();
			BytecodeDate	= new DateTime();
			MainSHA256		= "";
			DailySHA256		= "";
			ByteccodeSHA256	= "";

		}


		public static void Write_to_file(ClamAV_DB_Version vers, string filename)
		{

			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(ClamAV_DB_Version));
				TextWriter filewriter = new StreamWriter(filename);
				serializer.Serialize(filewriter, vers);
				filewriter.Close();
			}
			catch {}
		}

		public static ClamAV_DB_Version Read_from_file(string filename)
		{
			try
			{
				if(false == File.Exists(Path.GetFullPath(filename)))
					return new ClamAV_DB_Version();

				XmlSerializer deserializer = new XmlSerializer(typeof(ClamAV_DB_Version));
				// DTDs are refused and no resolver is set, so the XML cannot pull in external
				// entities; any parse error falls through to a default record.
				XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
				using (TextReader filereader = new StreamReader(filename))
				using (XmlReader xmlreader = XmlReader.Create(filereader, settings))
				{
					return (ClamAV_DB_Version) deserializer.Deserialize(xmlreader);
				}
			}
			catch{}
			return new ClamAV_DB_Version();

		}
		/// <summary>
		/// ClamAV ends the date with an offset like +0100, which zzz only accepts as +01:00, so a
		/// colon goes before the last two characters. A parse failure or too short a string returns
		/// the default DateTime.
		/// </summary>
		public static DateTime ClamAVDate_to_DateTime(string clamavdate)
{
	DateTime Date = new DateTime();
	try
	{
		// clamav syntax does not fit to .net, so first we need to combine +0100 to +01:00
		string adjusted_clamavtimezone = clamavdate.Substring(0, clamavdate.Length - 2) + ":" + clamavdate.Substring(clamavdate.Length - 2);
		
		DateTime.TryParseExact(adjusted_clamavtimezone, "d MMM yyyy H-m zzz", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out Date );
	}
	catch{}
	return Date;
}


		public static ClamAV_DB_Version Read_from_local_DB(string foldername)
		{
			ClamAV_DB_Version localdb		= new ClamAV_DB_Version();
			localdb.DailyVersion	= 0;
			localdb.DailyDate		= DateTime.Parse("1.1.2000");
			localdb.MainVersion		= 0;
			localdb.MainDate		= DateTime.Parse("1.1.2000");
			localdb.BytecodeVersion	= 0;
			localdb.BytecodeDate	= DateTime.Parse("1.1.2000");

			// Appends a backslash and collapses a doubled one, so av and av\ both give av\.
			string localdbfolder	= (foldername + "\\").Replace("\\\\", "\\");

			// Parts are read in the order daily, main, bytecode and the first missing one ends the
			// read, e.g. without daily.cld main and bytecode stay at version zero; LastUpdate is
			// set only when all three exist.
			ClamAV_DB_file_header version_info = getLocalVersion(localdbfolder + "daily.cld");
			if(version_info != null)
			{
				localdb.DailyVersion = version_info.version;
			}else return localdb;
			localdb.DailyDate	 = ClamAVDate_to_DateTime(version_info.dbDate);
			localdb.DailySHA256	 = version_info.SHA256;

			version_info = getLocalVersion(localdbfolder + "main.cvd");
			if(version_info != null)
			{
				localdb.MainVersion	= version_info.version;
			}else return localdb;
			localdb.MainDate	 = ClamAVDate_to_DateTime(version_info.dbDate);
			localdb.MainSHA256	 = version_info.SHA256;

			version_info = getLocalVersion(localdbfolder + "bytecode.cld");
			if(version_info != null)
			{
				localdb.BytecodeVersion	= version_info.version;
			}else return localdb;
			localdb.BytecodeDate	 = ClamAVDate_to_DateTime(version_info.dbDate);
			localdb.ByteccodeSHA256	 = version_info.SHA256;


			localdb.LastUpdate = localdb.DailyDate;
			return localdb;
		}

		public static ClamAV_DB_file_header getLocalVersion(string filename)
		{
			try
			{

				if(File.Exists(Path.GetFullPath(filename)) == false)
				return null;

				ClamAV_DB_file_header version = new ClamAV_DB_file_header();
				string read 	= "";
				using (StreamReader reader = new StreamReader(filename))
				{
					read = reader.ReadLine();
					reader.Close();
				}
				// Splits into at most seven fields: tag, date, version, signature count,
				// functionality level and MD5; a short or non-numeric header throws and yields
				// null.
				string[] split = read.Split(new char[] { ':' }, 7);

				version.ClamAVtag		= split[0];
				version.dbDate			= split[1];
				version.version			= int.Parse(split[2]);
				version.numsigs			= int.Parse(split[3]);
				version.funclevel		= int.Parse(split[4]);
				version.MD5				= split[5];
				// compute file SHA256

				using (var stream = File.OpenRead(filename))
				{
					SHA256 sha = SHA256.Create();
					// Hashes the whole file, header included, as lowercase hex without dashes, the
					// form compared with versions.xml.
					version.SHA256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
				}

				return version;
			}
			catch{return null;}

		}


	}

	/// <summary>
	/// Parsed header of one database file plus the SHA256 of its full content.
	/// </summary>
	public class ClamAV_DB_file_header
	{
		public string ClamAVtag;
		public string dbDate;
		public int version;
		public int numsigs;
		public int funclevel;
		public string MD5;
		public string SHA256;
	}


}
