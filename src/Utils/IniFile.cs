using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	/// <summary>
	/// Reads and writes "key=value" entries under "[section]" headers of an INI file. Section and
	/// key names are compared ignoring case, as Windows does. Lines starting with ';' or '#' are
	/// comments. Every call reads the file again, so changes made by others are seen.
	/// </summary>
	public class IniFile
	{
		#region Members

		private static readonly object FileLock = new object();

		private readonly string _path;

		#endregion

		#region Constructor

		public IniFile(string path)
		{
			_path = Path.GetFullPath(path);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// The trimmed value of the key; "" when the file, the section or the key is absent.
		/// </summary>
		public string Read(string key, string section)
		{
			lock (FileLock)
			{
				if (!File.Exists(_path)) return string.Empty;

				List<string> lines = File.ReadAllLines(_path).ToList();
				int header = FindSection(lines, section);
				int line = header < 0 ? -1 : FindKey(lines, header, key);
				if (line < 0) return string.Empty;

				return lines[line].Substring(lines[line].IndexOf('=') + 1).Trim();
			}
		}

		/// <summary>
		/// Replaces the key's line, adds the key at the end of its section, or adds the section at
		/// the end of the file; the other lines are kept. The file is created when absent.
		/// </summary>
		public void Write(string key, string value, string section)
		{
			lock (FileLock)
			{
				List<string> lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();

				int header = FindSection(lines, section);
				if (header < 0)
				{
					lines.Add("[" + section + "]");
					lines.Add(key + "=" + value);
				}
				else
				{
					int line = FindKey(lines, header, key);
					if (line >= 0)
					{
						lines[line] = key + "=" + value;
					}
					else
					{
						// After the last non-blank line of the section, so blank lines that
						// separate it from the next section stay after it.
						int insertAt = header + 1;
						for (int i = header + 1; i < lines.Count && !IsSectionHeader(lines[i]); i++)
						{
							if (lines[i].Trim().Length > 0) insertAt = i + 1;
						}
						lines.Insert(insertAt, key + "=" + value);
					}
				}

				File.WriteAllLines(_path, lines);
			}
		}

		#endregion

		#region Parsing

		private static int FindSection(List<string> lines, string section)
		{
			return lines.FindIndex(line => IsSectionHeader(line)
			                               && string.Equals(line.Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Index of the first line of the section starting at header that holds the key, or -1.
		/// </summary>
		private static int FindKey(List<string> lines, int header, string key)
		{
			for (int i = header + 1; i < lines.Count && !IsSectionHeader(lines[i]); i++)
			{
				string trimmed = lines[i].Trim();
				if (trimmed.StartsWith(";") || trimmed.StartsWith("#")) continue;

				int equals = trimmed.IndexOf('=');
				if (equals >= 0 && string.Equals(trimmed.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
				{
					return i;
				}
			}

			return -1;
		}

		private static bool IsSectionHeader(string line)
		{
			string trimmed = line.Trim();
			return trimmed.StartsWith("[") && trimmed.EndsWith("]");
		}

		#endregion
	}
}
