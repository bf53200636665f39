// Stand-in for the ClamAV.Managed wrapper, which no registry serves: only the members that
// POPconAV calls, handing on to the system's libclamav (libclamav.so.12) by P/Invoke.
using System;
using System.Runtime.InteropServices;

namespace ClamAV.Managed
{
	public enum ScanResult { VIRUS = 1 }	// values of libclamav's cl_error_t

	public enum ScanOptions { STDOPT }

	public class ClamEngine : IDisposable
	{
		const string lib = "libclamav.so.12";
		const uint CL_DB_STDOPT = 0x2 | 0x8 | 0x2000, CL_DB_UNSIGNED = 0x10000;

		[StructLayout(LayoutKind.Sequential)]
		struct cl_scan_options { public uint general, parse, heuristic, mail, dev; }

		[DllImport(lib)] static extern int cl_init(uint initoptions);
		[DllImport(lib)] static extern IntPtr cl_engine_new();
		[DllImport(lib)] static extern int cl_load(string path, IntPtr engine, ref uint signo, uint dboptions);
		[DllImport(lib)] static extern int cl_engine_compile(IntPtr engine);
		[DllImport(lib)] static extern int cl_scanfile(string filename, out IntPtr virname, out UIntPtr scanned, IntPtr engine, ref cl_scan_options scanoptions);
		[DllImport(lib)] static extern int cl_engine_free(IntPtr engine);

		IntPtr engine;

		public ClamEngine()
		{
			if(cl_init(0) != 0 || (engine = cl_engine_new()) == IntPtr.Zero)
				throw new Exception("libclamav: could not create an engine");
		}

		public void LoadDatabase(string folder)
		{
			uint signo = 0;
			int rc = cl_load(folder, engine, ref signo, CL_DB_STDOPT | CL_DB_UNSIGNED);
			if(rc == 0) rc = cl_engine_compile(engine);
			if(rc != 0) throw new Exception("libclamav: could not load " + folder + ", error " + rc);
		}

		public ScanResult ScanFile(string filename, ScanOptions options, out string virusname)
		{
			cl_scan_options scanoptions = new cl_scan_options { parse = ~0u };	// STDOPT: parse every file type
			IntPtr name;
			UIntPtr scanned;
			ScanResult result = (ScanResult)cl_scanfile(filename, out name, out scanned, engine, ref scanoptions);
			virusname = result == ScanResult.VIRUS ? Marshal.PtrToStringAnsi(name) : null;
			return result;
		}

		public void Dispose()
		{
			if(engine != IntPtr.Zero) cl_engine_free(engine);
			engine = IntPtr.Zero;
		}
	}
}
