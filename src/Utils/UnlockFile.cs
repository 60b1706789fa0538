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
	/// Finds the other processes that hold files of a folder open (Windows Restart Manager), and
	/// clears the folder by ending them. This process is never reported nor ended.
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
			string fullFolder = Path.GetFullPath(folder);
			if (!Directory.Exists(fullFolder)) return string.Empty;

			return string.Join(", ", FindLockingProcesses(fullFolder).Select(ProcessName));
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
				string fullFolder = Path.GetFullPath(folder);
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

		private static List<int> FindLockingProcesses(string fullFolder)
		{
			int self;
			using (Process current = Process.GetCurrentProcess())
			{
				self = current.Id;
			}

			return FindLockingProcessesWindows(fullFolder).Where(pid => pid != self).Distinct().ToList();
		}

		private static string ProcessName(int pid)
		{
			try
			{
				using (Process process = Process.GetProcessById(pid))
				{
					return process.ProcessName;
				}
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
			{
				return string.Empty;
			}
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
