using System;
using System.IO;
using System.Text;
using dalreNor.Core;
using dalreNor.common;

namespace dalreNor.Plugins.History
{
	/// <summary>
	/// Reads one contact's history as HistoryPlugin.LogMess writes it: the .txt file and its .idx
	/// of 8-byte records (offset, length). Missing files give an empty history.
	/// </summary>
	public class History
	{
		private FileStream txt;
		private FileStream idx;
		private Encoding enc;

		public History(string escapedId)
		{
			string path = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + escapedId;
			if (ConfigParser.Instance.ReadBoolValue("history_utf8history", false))
				enc = Encoding.UTF8;
			else
				enc = Encoding.GetEncoding(ConfigParser.Instance.settings_codepage);
			if (File.Exists(path + ".txt") && File.Exists(path + ".idx"))
			{
				txt = new FileStream(path + ".txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				idx = new FileStream(path + ".idx", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}
		}

		public int Count
		{
			get { return idx == null ? 0 : (int)(idx.Length / 8); }
		}

		/// <summary>
		/// The stored line, "&lt;time&gt;&lt;'&lt;' in or '&gt;' out&gt;&lt;text&gt;", without its "\r\n".
		/// </summary>
		public string this[int index]
		{
			get
			{
				idx.Position = (long)index * 8;
				long pos = bindata.ReadDWord(idx);
				int len = (int)bindata.ReadDWord(idx);
				byte[] buf = new byte[len];
				txt.Position = pos;
				int read = 0;
				while (read < len)
				{
					int n = txt.Read(buf, read, len - read);
					if (n == 0) break;
					read += n;
				}
				string line = enc.GetString(buf, 0, read);
				if (line.EndsWith("\r\n")) line = line.Substring(0, line.Length - 2);
				return line;
			}
		}

		public void CloseHistory()
		{
			if (txt != null) txt.Close();
			if (idx != null) idx.Close();
		}
	}
}
