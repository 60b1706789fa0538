using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Pelritro.Jaltelio.Commissining.App.Utils.RestartApplicatiion
{
	/// <summary>
	/// Starts a new instance of the program and closes this one.
	/// </summary>
	public static class RestartApplication
	{
		public enum eExitMode
		{
			/// <summary>
			/// The open forms are closed through Application.Exit, so their closing handlers run
			/// (and save what they save) before the new instance starts.
			/// </summary>
			CleanShutdown
		}

		/// <summary>
		/// Closes the open forms, then starts the program again with the same arguments, the same
		/// current folder and the inherited environment. Under Mono the runtime binary is started
		/// with the entry assembly as its argument; elsewhere the entry assembly exe itself. Nothing
		/// is started when a form cancels its closing.
		/// </summary>
		public static void Run(eExitMode mode)
		{
			ProcessStartInfo startInfo = NewInstanceStartInfo();

			var exit = new CancelEventArgs();
			Application.Exit(exit);
			if (exit.Cancel) return;

			Process.Start(startInfo);
		}

		private static ProcessStartInfo NewInstanceStartInfo()
		{
			string entryAssembly = Assembly.GetEntryAssembly().Location;
			string arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(Quote));

			ProcessStartInfo startInfo;
			if (Type.GetType("Mono.Runtime") != null)
			{
				string runtime = Process.GetCurrentProcess().MainModule.FileName;
				startInfo = new ProcessStartInfo(runtime, (Quote(entryAssembly) + " " + arguments).TrimEnd());
			}
			else
			{
				startInfo = new ProcessStartInfo(entryAssembly, arguments);
			}

			startInfo.UseShellExecute = false;
			startInfo.WorkingDirectory = Environment.CurrentDirectory;
			return startInfo;
		}

		private static string Quote(string argument)
		{
			return "\"" + argument.Replace("\"", "\\\"") + "\"";
		}
	}
}
