using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	/// <summary>
	/// Finds the other processes that hold files of a folder open, and clears the folder by ending
	/// them. On Linux the open files come from /proc/&lt;pid&gt;/fd and /proc/&lt;pid&gt;/maps;
	/// on Windows from the Restart Manager. This process is never reported nor ended.
	/// </summary>
	public static class UnlockFile
	{
		#region Public methods

		/// <summary>
		/// Names of the other processes holding a file of the folder (or below it) open, joined
		/// with ", "; "" when there is none or the folder does not exist.
		/// </summary>
		public static string GetProcess(string folder)
		{
			string fullFolder = FullFolderPath(folder);
			if (fullFolder == null || !Directory.Exists(fullFolder)) return string.Empty;

			var names = new List<string>();
			foreach (int pid in FindLockingProcesses(fullFolder))
			{
				string name = ProcessName(pid);
				if (name.Length > 0 && !names.Contains(name)) names.Add(name);
			}

			return string.Join(", ", names);
		}

		/// <summary>
		/// Ends the other processes holding files of the folder, then deletes the folder with all
		/// its content. Returns "" on success (also when the folder does not exist), otherwise the
		/// error text.
		/// </summary>
		public static string UnlockAndDeleteFile(string folder)
		{
			try
			{
				string fullFolder = FullFolderPath(folder);
				if (fullFolder == null) return "Invalid folder: '" + folder + "'.";
				if (!Directory.Exists(fullFolder)) return string.Empty;

				foreach (int pid in FindLockingProcesses(fullFolder))
				{
					try
					{
						using (Process process = Process.GetProcessById(pid))
						{
							process.Kill();
							process.WaitForExit(5000);
						}
					}
					catch (ArgumentException)
					{
						// Already ended.
					}
				}

				Directory.Delete(fullFolder, true);
				return string.Empty;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		#endregion

		#region Common

		private static bool IsUnix
		{
			get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; }
		}

		/// <summary>
		/// Absolute folder path without a trailing separator; backslashes become '/' on Unix, so
		/// @".\BinFiles" works there too. Null for an empty path or a file system root.
		/// </summary>
		private static string FullFolderPath(string folder)
		{
			if (string.IsNullOrWhiteSpace(folder)) return null;
			if (IsUnix) folder = folder.Replace('\\', '/');

			string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if (full.Length == 0 || Path.GetPathRoot(full + Path.DirectorySeparatorChar) == full + Path.DirectorySeparatorChar) return null;
			return full;
		}

		private static bool IsInFolder(string path, string fullFolder)
		{
			StringComparison comparison = IsUnix ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			return path.Equals(fullFolder, comparison)
			       || path.StartsWith(fullFolder + Path.DirectorySeparatorChar, comparison);
		}

		private static List<int> FindLockingProcesses(string fullFolder)
		{
			int self;
			using (Process current = Process.GetCurrentProcess())
			{
				self = current.Id;
			}

			List<int> pids = IsUnix ? FindLockingProcessesUnix(fullFolder) : FindLockingProcessesWindows(fullFolder);
			return pids.Where(pid => pid != self).Distinct().ToList();
		}

		private static string ProcessName(int pid)
		{
			try
			{
				using (Process process = Process.GetProcessById(pid))
				{
					// Mono on Linux may give the program's full path.
					return Path.GetFileName(process.ProcessName);
				}
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
			{
				return string.Empty;
			}
		}

		#endregion

		#region Linux

		[DllImport("libc", SetLastError = true)]
		private static extern int readlink(string path, byte[] buffer, int size);

		private static List<int> FindLockingProcessesUnix(string fullFolder)
		{
			var pids = new List<int>();
			if (!Directory.Exists("/proc")) return pids;

			foreach (string processDirectory in Directory.GetDirectories("/proc"))
			{
				int pid;
				if (!int.TryParse(Path.GetFileName(processDirectory), out pid)) continue;

				try
				{
					if (HoldsOpenFile(processDirectory, fullFolder) || MapsFile(processDirectory, fullFolder))
					{
						pids.Add(pid);
					}
				}
				catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
				{
					// Ended meanwhile, or not readable by this user.
				}
			}

			return pids;
		}

		private static bool HoldsOpenFile(string processDirectory, string fullFolder)
		{
			foreach (string fd in Directory.GetFileSystemEntries(Path.Combine(processDirectory, "fd")))
			{
				string target = ReadLink(fd);
				if (target != null && IsInFolder(target, fullFolder)) return true;
			}

			return false;
		}

		/// <summary>
		/// Files mapped into memory (a running program or library) stay in use without an open
		/// descriptor.
		/// </summary>
		private static bool MapsFile(string processDirectory, string fullFolder)
		{
			foreach (string line in File.ReadAllLines(Path.Combine(processDirectory, "maps")))
			{
				int slash = line.IndexOf('/');
				if (slash >= 0 && IsInFolder(line.Substring(slash).Replace(" (deleted)", string.Empty), fullFolder)) return true;
			}

			return false;
		}

		private static string ReadLink(string path)
		{
			var buffer = new byte[4096];
			int length = readlink(path, buffer, buffer.Length);
			return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
		}

		#endregion

		#region Windows (Restart Manager)

		private const int RmRebootReasonNone = 0;
		private const int ErrorMoreData = 234;
		private const int CchRmSessionKey = 32;
		private const int CchRmMaxAppName = 255;
		private const int CchRmMaxSvcName = 63;

		[StructLayout(LayoutKind.Sequential)]
		private struct RM_UNIQUE_PROCESS
		{
			public int dwProcessId;
			public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct RM_PROCESS_INFO
		{
			public RM_UNIQUE_PROCESS Process;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
			public string strAppName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
			public string strServiceShortName;
			public int ApplicationType;
			public uint AppStatus;
			public uint TSSessionId;
			[MarshalAs(UnmanagedType.Bool)]
			public bool bRestartable;
		}

		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

		[DllImport("rstrtmgr.dll")]
		private static extern int RmEndSession(uint pSessionHandle);

		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
			uint nApplications, [In] RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

		[DllImport("rstrtmgr.dll")]
		private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
			[In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

		private static List<int> FindLockingProcessesWindows(string fullFolder)
		{
			var pids = new List<int>();
			string[] files = Directory.GetFiles(fullFolder, "*", SearchOption.AllDirectories);
			if (files.Length == 0) return pids;

			uint session;
			if (RmStartSession(out session, 0, new StringBuilder(CchRmSessionKey + 1)) != 0) return pids;

			try
			{
				if (RmRegisterResources(session, (uint) files.Length, files, 0, null, 0, null) != 0) return pids;

				uint needed;
				uint count = 0;
				uint reasons = RmRebootReasonNone;
				int result = RmGetList(session, out needed, ref count, null, ref reasons);
				while (result == ErrorMoreData)
				{
					var infos = new RM_PROCESS_INFO[needed];
					count = needed;
					result = RmGetList(session, out needed, ref count, infos, ref reasons);
					if (result == 0)
					{
						pids.AddRange(infos.Take((int) count).Select(info => info.Process.dwProcessId));
					}
				}
			}
			finally
			{
				RmEndSession(session);
			}

			return pids;
		}

		#endregion
	}
}
