using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	/// <summary>
	/// Reads and writes "key=value" entries under "[section]" headers of an INI file, parsed in
	/// managed code. Section and key names are compared ignoring case, as Windows does. Lines
	/// starting with ';' or '#' are comments. Every call reads the file again, so changes made by
	/// others are seen.
	/// </summary>
	public class IniFile
	{
		#region Members

		private static readonly object FileLock = new object();

		private readonly string _path;

		#endregion

		#region Constructor

		/// <summary>
		/// Nothing is read or created here; a relative path is taken from the current folder.
		/// </summary>
		public IniFile(string path)
		{
			if (path == null) throw new ArgumentNullException(nameof(path));
			_path = Path.GetFullPath(path);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// The value of the first matching key in the first matching section, trimmed and without
		/// surrounding quotes; "" when the file, the section or the key is absent.
		/// </summary>
		public string Read(string key, string section)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (section == null) throw new ArgumentNullException(nameof(section));

			lock (FileLock)
			{
				if (!File.Exists(_path)) return string.Empty;

				IniText text = IniText.Load(_path);
				int header = FindSection(text.Lines, section);
				if (header < 0) return string.Empty;

				int line = FindKey(text.Lines, header, key);
				if (line < 0) return string.Empty;

				string raw = text.Lines[line];
				return Unquote(raw.Substring(raw.IndexOf('=') + 1).Trim());
			}
		}

		/// <summary>
		/// Replaces the value of the key, adds the key at the end of its section, or adds the
		/// section at the end of the file. All other lines are kept as they are, and the file
		/// keeps its encoding and line ends. The file is created when absent. A null value is
		/// written as "".
		/// </summary>
		public void Write(string key, string value, string section)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (section == null) throw new ArgumentNullException(nameof(section));
			value = value ?? string.Empty;

			lock (FileLock)
			{
				IniText text = File.Exists(_path) ? IniText.Load(_path) : IniText.Empty();
				List<string> lines = text.Lines;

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
						// Keeps the key's own spelling and the spaces around '='.
						string raw = lines[line];
						int equals = raw.IndexOf('=');
						string after = raw.Substring(equals + 1);
						string spaces = after.Substring(0, after.Length - after.TrimStart().Length);
						lines[line] = raw.Substring(0, equals + 1) + spaces + value;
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

				text.Save(_path);
			}
		}

		#endregion

		#region Parsing

		private static int FindSection(List<string> lines, string section)
		{
			for (int i = 0; i < lines.Count; i++)
			{
				string name;
				if (TryGetSectionName(lines[i], out name)
				    && string.Equals(name, section.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					return i;
				}
			}

			return -1;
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
				if (equals < 0) continue;

				if (string.Equals(trimmed.Substring(0, equals).Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					return i;
				}
			}

			return -1;
		}

		private static bool IsSectionHeader(string line)
		{
			string name;
			return TryGetSectionName(line, out name);
		}

		private static bool TryGetSectionName(string line, out string name)
		{
			name = null;
			string trimmed = line.Trim();
			if (!trimmed.StartsWith("[")) return false;

			int close = trimmed.IndexOf(']');
			if (close < 0) return false;

			name = trimmed.Substring(1, close - 1).Trim();
			return true;
		}

		private static string Unquote(string value)
		{
			if (value.Length >= 2
			    && (value[0] == '"' || value[0] == '\'')
			    && value[value.Length - 1] == value[0])
			{
				return value.Substring(1, value.Length - 2);
			}

			return value;
		}

		#endregion

		#region File text

		/// <summary>
		/// The lines of the file with what is needed to write it back unchanged: its encoding, its
		/// line end and whether it ends with one.
		/// </summary>
		private class IniText
		{
			public List<string> Lines { get; private set; }
			private Encoding _encoding;
			private string _newLine;
			private bool _endsWithNewLine;

			public static IniText Empty()
			{
				return new IniText
				{
					Lines = new List<string>(),
					_encoding = new UTF8Encoding(false),
					_newLine = Environment.NewLine,
					_endsWithNewLine = true
				};
			}

			/// <summary>
			/// A byte order mark gives the encoding; otherwise UTF-8 is tried, and bytes that are
			/// not valid UTF-8 are read as Windows-1252 (the ANSI code page of the Windows
			/// profile functions).
			/// </summary>
			public static IniText Load(string path)
			{
				byte[] bytes = File.ReadAllBytes(path);
				Encoding encoding;
				string content;

				using (var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true))
				{
					try
					{
						content = reader.ReadToEnd();
						encoding = reader.CurrentEncoding;
					}
					catch (DecoderFallbackException)
					{
						encoding = AnsiEncoding();
						content = encoding.GetString(bytes);
					}
				}

				if (encoding is UTF8Encoding && !HasUtf8Bom(bytes))
				{
					encoding = new UTF8Encoding(false);
				}

				string newLine = content.Contains("\r\n") ? "\r\n" : content.Contains("\n") ? "\n" : Environment.NewLine;
				var lines = new List<string>(content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
				bool endsWithNewLine = content.Length == 0 || content.EndsWith("\n");
				if (content.EndsWith("\n") || content.Length == 0)
				{
					// Split leaves an empty entry after the last line end.
					lines.RemoveAt(lines.Count - 1);
				}

				return new IniText
				{
					Lines = lines,
					_encoding = encoding,
					_newLine = newLine,
					_endsWithNewLine = endsWithNewLine
				};
			}

			public void Save(string path)
			{
				var builder = new StringBuilder();
				for (int i = 0; i < Lines.Count; i++)
				{
					builder.Append(Lines[i]);
					if (i < Lines.Count - 1 || _endsWithNewLine) builder.Append(_newLine);
				}

				File.WriteAllText(path, builder.ToString(), _encoding);
			}

			private static bool HasUtf8Bom(byte[] bytes)
			{
				return bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF;
			}

			private static Encoding AnsiEncoding()
			{
				try
				{
					return Encoding.GetEncoding(1252);
				}
				catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
				{
					// Latin-1, built into every runtime, when code page 1252 is not installed.
					return Encoding.GetEncoding(28591);
				}
			}
		}

		#endregion
	}
}
