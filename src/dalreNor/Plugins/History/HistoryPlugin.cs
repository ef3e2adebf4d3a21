/*
 * Keeps a per-contact chat history as text files in the configured history folder and replays it
 * into contact dialogs. Outgoing and incoming messages arrive through the notify-queue events and
 * are appended by LogMess as one text line plus an offset/length record in a matching index file.
 * LoadHistoryIntoDialog reads the lines back, splits each at its direction mark and pushes them
 * through the same queue, flagged so they are neither sent nor logged again. A menu added under
 * the toolbar button whose FunctionName is "INTF_INFO" offers full reload, opening the file in an
 * external program and several deletion choices. Settings are read in Start and again in
 * ReadConfig after the settings panel closes.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls;
using dalreNor.common;
using fenlerenView = dalreNor.Controls.fenlerenView;

namespace dalreNor.Plugins.History
{
	public class HistoryPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
	{
		/// <summary>
		/// Number of most recent history lines replayed when a contact dialog is created.
		/// </summary>
		private int _msgcount=10;
		private bool _load=true;
		private bool _write=true;
		/// <summary>
		/// Guards menu construction so a second Start does not add the history menu again.
		/// </summary>
		private bool _firstrun=true;
		/// <summary>
		/// Encoding mode seen when the settings panel opened; ReadConfig compares against it to
		/// warn about a switch.
		/// </summary>
		private bool wasUTF8=false;
		/// <summary>
		/// Lower-case substring that replayed lines must contain; non-empty only during a full
		/// reload from the menu.
		/// </summary>
		private string _prefilter="";
		/// <summary>
		/// The "open with" menu item, kept so its label can show the chosen program's name; null if
		/// the menu was never built.
		/// </summary>
		private GSMenuItem itemopenwith;

		public HistoryPlugin()
		{
		}

		#region plugin interface

		public void Start()
		{
			Global.NotifyQueue.OnAfterCreateContactDialog+=new dalreNorEvent(NotifyQueue_OnAfterCreateContactDialog);

			Global.NotifyQueue.OnReceiveMessage+=new dalreNorEvent(NotifyQueue_OnReceiveMessage);
			Global.NotifyQueue.OnOutgoingMessage+=new dalreNorEvent(NotifyQueue_OnOutgoingMessage);

			// Each stored value falls back to the field's current value, so a missing key keeps
			// the default shown above.
			_load=ConfigParser.Instance.ReadBoolValue("history_loadlastmsg", _load);
			_write=ConfigParser.Instance.ReadBoolValue("history_writehistory", _write);
			_msgcount=ConfigParser.Instance.ReadIntValue("history_loadlastmsgcount", _msgcount);

			if (_firstrun)
			{
				// On "MSP" no menu is built, so itemopenwith stays null; ReadConfig then leaves the
				// label alone.
				if (Global.RunningDevice=="MSP")
				{
					return;
				}

				foreach (fenlerenToolbarButton ti in Global.MainToolBar.Items)
				{
					if (ti.FunctionName == "INTF_INFO")
					{
						// A separator is added only when the drop-down has exactly five items,
						// i.e. before the first plugin entry is appended after them.
						if (ti.DropDownMenu.MenuItems.Count == 5)
						{
							GSMenuItem m1 = new GSMenuItem();
							m1.Text = "-";
							ti.DropDownMenu.MenuItems.Add(m1);
						}
						GSMenuItem m2 = new GSMenuItem();
						m2.Text = ConfigParser.Instance.GetLangValue("[plug.hist]sect");
						m2.Tag = 0;
						ti.DropDownMenu.MenuItems.Add(m2);

						GSMenuItem m21 = new GSMenuItem();
						m21.Text = ConfigParser.Instance.GetLangValue("[plug.hist]load_all_history");
						m21.Tag = 0;
						m21.Click += new EventHandler(load_all_history_click);
						m2.MenuItems.Add(m21);

						GSMenuItem m31 = new GSMenuItem();
						m31.Text = ConfigParser.Instance.GetLangValue("[plug.hist]open_with");
						m31.Click += new EventHandler(open_with_click);
						m2.MenuItems.Add(m31);
						this.itemopenwith = m31;

						GSMenuItem m4 = new GSMenuItem();
						m4.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_history");
						m2.MenuItems.Add(m4);

						GSMenuItem m41 = new GSMenuItem();
						m41.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_this");
						m41.Click+=new EventHandler(delete_this_click);
						m4.MenuItems.Add(m41);

						m41 = new GSMenuItem();
						m41.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_except_this");
						m41.Click += new EventHandler(delete_except_this_click);
						m4.MenuItems.Add(m41);

						m41 = new GSMenuItem();
						m41.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_all");
						m41.Click += new EventHandler(delete_all_click);
						m4.MenuItems.Add(m41);

						m41 = new GSMenuItem();
						m41.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_othervar");
						m4.MenuItems.Add(m41);

						GSMenuItem m42 = new GSMenuItem();
						m42.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_startw_this");
						m42.Click += new EventHandler(delete_startw_this_click);
						m41.MenuItems.Add(m42);

						m42 = new GSMenuItem();
						m42.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_except_startw_this");
						m42.Click += new EventHandler(delete_except_startw_this_click);
						m41.MenuItems.Add(m42);
					}
				}
				this._firstrun = false;
			}
			{
				// Label derivation: "C:\Tools\viewer.exe" gives lsp at the last backslash,
				// "viewer.exe", then "viewer" after cutting at the last dot. With no separator lsp
				// is -1 and the whole string is kept.
				string str_oc_po = ConfigParser.Instance.ReadConfigValue("history_openwith", "");
				if (str_oc_po != "")
				{
					int lsp=str_oc_po.LastIndexOf("\\");
					if (lsp < 0) lsp=str_oc_po.LastIndexOf("/");
					string str_oc_prg = str_oc_po.Substring(lsp + 1);
					int tpp=str_oc_prg.LastIndexOf(".");
					if (tpp >= 0) str_oc_prg = str_oc_prg.Substring(0, tpp);
					itemopenwith.Text = ConfigParser.Instance.GetLangValue("[plug.hist]open_with") + " " + str_oc_prg;
				}
				else
				{
					itemopenwith.Text = ConfigParser.Instance.GetLangValue("[plug.hist]open_with");
				}
			}
		}

		public void Stop()
		{
			// Removing a freshly created delegate still detaches the handler, since delegate
			// equality compares target and method.
			Global.NotifyQueue.OnAfterCreateContactDialog-=new dalreNorEvent(NotifyQueue_OnAfterCreateContactDialog);

			Global.NotifyQueue.OnReceiveMessage-=new dalreNorEvent(NotifyQueue_OnReceiveMessage);
			Global.NotifyQueue.OnOutgoingMessage-=new dalreNorEvent(NotifyQueue_OnOutgoingMessage);
		}

		public string Name()
		{
			return "History save/load rev. 22.01.2008";
		}

		/// <summary>
		/// Makes a contact ID usable as a file name by turning each listed character into '!' plus
		/// its two-digit hex ASCII code, e.g. "a/b:c" becomes "a!2fb!3ac". '!' is escaped first so
		/// that the '!' written by later replacements is never escaped again and the mapping stays
		/// unambiguous.
		/// </summary>
		private string ReplaceProhibitedSymbols(string ciID)
		{
			string ret_ns = ciID.Replace("!", "!21");
			ret_ns = ret_ns.Replace("*", "!2a");
			ret_ns = ret_ns.Replace("/", "!2f");
			ret_ns = ret_ns.Replace("<", "!3c");
			ret_ns = ret_ns.Replace(">", "!3e");
			ret_ns = ret_ns.Replace("?", "!3f");
			ret_ns = ret_ns.Replace("\\", "!5c");
			ret_ns = ret_ns.Replace("|", "!7c");
			ret_ns = ret_ns.Replace("\"", "!22");
			ret_ns = ret_ns.Replace(":", "!3a");
			ret_ns = ret_ns.Replace("%", "!25");
			return ret_ns;
		}

		/// <summary>
		/// Opens the current contact's .txt history in an external program; nothing happens if the
		/// file does not exist.
		/// </summary>
		private void open_with_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;
			try
			{
				string aname = ReplaceProhibitedSymbols(ci.ID);
				string fullpath = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				fullpath = fullpath + aname + ".txt";
				if (File.Exists(fullpath))
				{
					string prog_name = ConfigParser.Instance.ReadConfigValue("history_openwith", "");
					// If a stored program has vanished, Yes clears it so the file picker below
					// runs; No aborts.
					if (prog_name != "" && !File.Exists(prog_name))
					{
						DialogResult Erms = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]readernotfound"),"History - OpenWith...", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
						if (Erms == DialogResult.Yes) prog_name = "";
						else return;
					}
					if (prog_name == "")
					{
						OpenFileDialog op = new OpenFileDialog();
						op.Filter = "Exe files (*.exe)|*.exe|All files (*.*)|*.*";
						op.FilterIndex = 0;
						if (op.ShowDialog() == DialogResult.OK)
						{
							prog_name = op.FileName;
							// The chosen program is saved in the config and reused on later clicks
							// without asking again.
							ConfigParser.Instance["history_openwith"] = prog_name;
							if (prog_name != "")
							{
								int lsp=prog_name.LastIndexOf("\\");
								if (lsp < 0) lsp=prog_name.LastIndexOf("/");
								string str_oc_prg = prog_name.Substring(lsp + 1);
								int tpp=str_oc_prg.LastIndexOf(".");
								if (tpp >= 0) str_oc_prg = str_oc_prg.Substring(0, tpp);
								itemopenwith.Text = ConfigParser.Instance.GetLangValue("[plug.hist]open_with") + " " + str_oc_prg;
							}
							else
							{
								itemopenwith.Text = ConfigParser.Instance.GetLangValue("[plug.hist]open_with");
							}
						}
						else
						{
							return;
						}
					}
					// The path is quoted so a history folder or file name with spaces reaches the
					// program as one argument.
					System.Diagnostics.Process.Start(prog_name, "\"" + fullpath + "\"");
				}
			}
			catch {}
		}

		/// <summary>
		/// Reloads the full history of the current contact, keeping only lines whose text contains
		/// the contact dialog's stb text, compared case-insensitively.
		/// </summary>
		private void load_all_history_click(object sender, EventArgs e)
		{
			ContactItem ci=Global.MainForm.CurrentContact;
			if (ci == null) return;
			ContactIFace cf = (ContactIFace) ci["interface"];
			if (cf == null) return;
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				// The log is cleared first because replayed lines are appended to whatever the
				// dialog already shows.
				cf.dialog.messagelog.Clear();
				_prefilter = cf.stb.Text.ToLower();
				LoadHistoryIntoDialog(ci, Int32.MaxValue);
			}
			catch {}
			Cursor.Current = Cursors.Default;
			// Reset after the load, even if it threw, so automatic loads on dialog creation are
			// not filtered.
			_prefilter = "";
		}

		/// <summary>
		/// Deletes the current contact's .txt and .idx files after one confirmation that shows
		/// their combined size; the default button is No.
		/// </summary>
		private void delete_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;
			try
			{
				string aname = ReplaceProhibitedSymbols(ci.ID);				
				string fullpath_t = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				string fullpath_t_p = fullpath_t + aname + ".txt";
				string fullpath_i_p = fullpath_t + aname + ".idx";
				bool elem_one = false, elem_two = false;
				long size_t = 0;
				if (File.Exists(fullpath_t_p))
				{
					elem_one = true;
					FileInfo fi1 = new FileInfo(fullpath_t_p);
					size_t += fi1.Length;
				}
				if (File.Exists(fullpath_i_p))
				{
					elem_two = true;
					FileInfo fi2 = new FileInfo(fullpath_i_p);
					size_t += fi2.Length;
				}
				// Either file alone is enough to offer deletion; only the files that exist are
				// deleted.
				if (elem_one | elem_two)
				{
					DialogResult Erms = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]sect") + " «" + ci.DisplayName + "» " + ConfigParser.Instance.GetLangValue("[plug.hist]delquest") + " (" + ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + size_t + "). " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),"History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					if (Erms == DialogResult.Yes)
					{
						if (elem_one) File.Delete(fullpath_t_p);
						if (elem_two) File.Delete(fullpath_i_p);
					}
				}
			}
			catch {}
		}

		/// <summary>
		/// Deletes every .txt and .idx file in the history folder except the current contact's
		/// pair, after two confirmations.
		/// </summary>
		private void delete_except_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;
			try
			{
				string aname = ReplaceProhibitedSymbols(ci.ID);								
				string fullpath_t = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				string fullpath_t_p = fullpath_t + aname + ".txt";
				string fullpath_i_p = fullpath_t + aname + ".idx";
				bool has_true = false;
				long size_t = 0, size_all = 0;				
				// The file list is taken once and reused after the dialogs, so files created while
				// they are open are not deleted.
				string[] files = Directory.GetFiles(fullpath_t);
				foreach (string s in files)
				{
					if (s.ToLower().EndsWith(".txt") | s.ToLower().EndsWith(".idx"))
					{
						FileInfo fi2 = new FileInfo(s);
						size_all += fi2.Length;
						// Names are compared in lower case, so a differently cased copy of the
						// contact's own files is still spared.
						if ((s.ToLower() != fullpath_t_p.ToLower()) & (s.ToLower() != fullpath_i_p.ToLower()))
						{
							has_true = true;
							size_t += fi2.Length;
						}
					}
				}
				if (has_true)
				{
					// Shows bytes to be deleted over bytes of all history files, e.g. 300/1000
					// when the contact's pair holds 700 bytes.
					DialogResult Erms = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allexcept") + " «" + ci.DisplayName + "» (" + ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + size_t + "/" + size_all + "). " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),"History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					if (Erms == DialogResult.Yes)
					{
						DialogResult Erms2 = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allexcept") + " «" + ci.DisplayName + "». " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),"#2 History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
						if (Erms2 == DialogResult.Yes)
						{
							foreach (string s in files)
							{
								if ((s.ToLower().EndsWith(".txt") | s.ToLower().EndsWith(".idx")) &
									(s.ToLower() != fullpath_t_p.ToLower()) & (s.ToLower() != fullpath_i_p.ToLower()))
								{
									try
									{
										// Each delete has its own catch so one locked file does
										// not stop the rest.
										File.Delete(s);
									}
									catch {}
								}
							}
						}
					}
				}
			}
			catch {}
		}

		/// <summary>
		/// Deletes all .txt and .idx files directly in the history folder after two confirmations;
		/// subfolders and other file types stay.
		/// </summary>
		private void delete_all_click(object sender, EventArgs e)
		{
			try
			{
				string fullpath_t = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				bool has_true = false;
				long size_all = 0;
				string[] files = Directory.GetFiles(fullpath_t);
				foreach (string s in files)
				{
					if (s.ToLower().EndsWith(".txt") | s.ToLower().EndsWith(".idx"))
					{
						has_true = true;
						FileInfo fi2 = new FileInfo(s);
						size_all += fi2.Length;
					}
				}
				if (has_true)
				{
					DialogResult Erms = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]thewhole") + " (" + ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + size_all + "). " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),"History - Delete",MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					if (Erms == DialogResult.Yes)
					{
						DialogResult Erms2 = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]thewhole") + ". " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),"#2 History - Delete",MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
						if (Erms2 == DialogResult.Yes)
						{
							foreach (string s in files)
							{
								if ((s.ToLower().EndsWith(".txt") | s.ToLower().EndsWith(".idx")))
								{
									try
									{
										File.Delete(s);
									}
									catch {}
								}
							}
						}
					}
				}
			}
			catch {}
		}

		/// <summary>
		/// Deletes history files whose full path starts with the escaped ID of the current contact,
		/// after two confirmations.
		/// </summary>
		private void delete_startw_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;
			try
			{
				string aname = ReplaceProhibitedSymbols(ci.ID);				
				string fullpath_t = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				// The prefix has no extension, so ID "bob" matches "bob.txt" but also "bobby.idx";
				// the dialog shows the raw ID, not the escaped one.
				string fullpath = (fullpath_t + aname).ToLower();
				bool has_true = false;
				long size_all = 0, size_t = 0;
				string[] files = Directory.GetFiles(fullpath_t);
				foreach (string s in files)
				{
					if (s.ToLower().EndsWith(".txt") | s.ToLower().EndsWith(".idx"))
					{
						FileInfo fi2 = new FileInfo(s);
						size_all += fi2.Length;
						if (s.ToLower().StartsWith(fullpath))
						{
							has_true = true;
							size_t += fi2.Length;
						}
					}
				}
				if (has_true)
				{
					DialogResult Erms = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allstartswith") + " «" + ci.ID + "» (" + ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + size_t + "/" + size_all + "). " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),"History - Delete",MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					if (Erms == DialogResult.Yes)
					{
						DialogResult Erms2 = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allstartswith") + " «" + ci.ID + "». " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),"#2 History - Delete",MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
						if (Erms2 == DialogResult.Yes)
						{
							foreach (string s in files)
							{
								if ((s.ToLower().EndsWith(".txt") | s.ToLower().EndsWith(".idx")) & s.ToLower().StartsWith(fullpath))
								{
									try
									{
										File.Delete(s);
									}
									catch {}
								}
							}
						}
					}
				}
			}
			catch {}
		}

		/// <summary>
		/// Exact complement of delete_startw_this_click: deletes the history files that do not
		/// start with the contact's escaped-ID prefix.
		/// </summary>
		private void delete_except_startw_this_click(object sender, EventArgs e)
		{
			ContactItem ci=Global.MainForm.CurrentContact;
			if (ci == null) return;
			try
			{
				string aname = ReplaceProhibitedSymbols(ci.ID);				
				string fullpath_t = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				string fullpath = (fullpath_t + aname).ToLower();
				bool has_true = false;
				long size_all = 0, size_t = 0;
				string[] files = Directory.GetFiles(fullpath_t);
				foreach (string s in files)
				{
					if (s.ToLower().EndsWith(".txt") | s.ToLower().EndsWith(".idx"))
					{
						FileInfo fi2 = new FileInfo(s);
						size_all += fi2.Length;
						if (!s.ToLower().StartsWith(fullpath))
						{
							has_true = true;
							size_t += fi2.Length;
						}
					}
				}
				if (has_true)
				{
					DialogResult Erms = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allexceptstartswith") + " «" + ci.ID + "» (" + ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + size_t + "/" + size_all + "). " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"), "History - Delete",MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					if (Erms == DialogResult.Yes)
					{
						DialogResult Erms2 = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allexceptstartswith") + " «" + ci.ID + "». " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),"#2 History - Delete",MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
						if (Erms2 == DialogResult.Yes)
						{
							foreach (string s in files)
							{
								if ((s.ToLower().EndsWith(".txt") | s.ToLower().EndsWith(".idx")) & !s.ToLower().StartsWith(fullpath))
								{
									try
									{
										File.Delete(s);
									}
									catch {}
								}
							}
						}
					}
				}
			}
			catch {}
		}

		/// <summary>
		/// Replays the last msgcount lines of a contact's history into the notify queue as history
		/// messages.
		/// </summary>
		private void LoadHistoryIntoDialog(ContactItem ci, Int32 msgcount)
		{
			History h=new History(ReplaceProhibitedSymbols(ci.ID));
			ContactItem sci=new ContactItem();
			sci.DisplayName=ConfigParser.Instance.ReadConfigValue("interface_logname", "You");
			int hc=h.Count;
			int startat=msgcount;
			if (hc<startat) startat=0; else startat=hc-startat;
			for (int i=startat;i<hc;i++)
			{
				dalreNorMessage mm=new dalreNorMessage();
				mm.direction=dalreNorMessageDirection.HistIncoming;
				mm.frommsg=ci;
				mm.tomsg=ci;
				string line=h[i];
				int pos1=line.IndexOf('<');
				int pos2=line.IndexOf('>');
				// A line with neither '<' nor '>' is skipped; otherwise the earlier of the two
				// marks ends the timestamp, as written by LogMess.
				if (pos1!=-1 || pos2!=-1)
				{
					int pos=-1;
					if (pos1==-1 || pos2==-1)
					{
						pos=(pos2==-1)?pos1:pos2;
					}
					else
					{
						pos=(pos1<pos2)?pos1:pos2;
					}

					if (pos!=-1)
					{
						// Example: "01.02.2003 10:00:00>hi" gives time "01.02.2003 10:00:00", text
						// "hi" and, because the mark is '>', an outgoing message.
						mm.msgtime=line.Substring(0, pos);
						mm.msgtext=line.Substring(pos+1, line.Length-pos-1);
						if (_prefilter != "")
						{
							// The filter looks only at message text; _prefilter is already lower
							// case.
							if (mm.msgtext.ToLower().IndexOf(_prefilter) == -1) continue;
						}
						bool imout=(line[pos]=='>');

						// These flags keep the replayed message from being sent again and, via the
						// history handlers, from being appended to the file again.
						mm.DenyProtocolSend=true;
						mm.DenyWriteToHistory=true;

						mm.InterfaceNotification=dalreNorMessageNotificationType.Silent;
						if (imout)
						{
							mm.direction=dalreNorMessageDirection.HistOutgoing;
							mm.frommsg=sci;
							Global.NotifyQueue.onOutgoingMessage(mm);
						}
						else
						{
							Global.NotifyQueue.onReceiveMessage(mm);
						}
					}
				}
			}
			// CloseHistory is called only when the loop finishes; an exception before it skips the
			// call.
			h.CloseHistory();
		}

		private void NotifyQueue_OnAfterCreateContactDialog(object eventdata)
		{
			// Automatic replay is controlled by the history_loadlastmsg setting.
			if (!_load) return;
			ContactItem ci=(ContactItem)eventdata;
			LoadHistoryIntoDialog(ci, _msgcount);
		}

		private void NotifyQueue_OnReceiveMessage(object eventdata)
		{
			dalreNorMessage mMessage = (dalreNorMessage) eventdata;
			// Lines replayed from history carry this flag and are not written back.
			if (mMessage.DenyWriteToHistory) return;
			// Only messages of type Incoming are logged here, under their sender.
			if (mMessage.type==dalreNorMessageType.Incoming)
			{
				//save message in history
				LogMess(true, mMessage.frommsg, mMessage.msgtext);
			}
		}

		private void NotifyQueue_OnOutgoingMessage(object eventdata)
		{
			dalreNorMessage mMessage = (dalreNorMessage) eventdata;
			if (mMessage.DenyWriteToHistory) return;
			//save message in history
			LogMess(false, mMessage.tomsg, mMessage.msgtext);
		}

		/// <summary>
		/// Appends one line "timestamp" + mark + message + CRLF to the contact's .txt, where the
		/// mark is '&lt;' when direct is true and '&gt;' otherwise, then appends the line's byte
		/// offset and length to the matching .idx.
		/// </summary>
		private void LogMess(bool direct, ContactItem ci, string msg)
		{
			if (!_write) return;
			string dir=">";
			if (direct) dir="<";
			FileStream fs=null;
			try
			{
				string aname = ReplaceProhibitedSymbols(ci.ID);				
				// Creates the history folder if missing; an existing folder is left as it is.
				Directory.CreateDirectory(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath));
				string fullpath=ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath)+aname+".txt";
				fs= new FileStream(fullpath,FileMode.Append, FileAccess.Write);
				// Offset of the new line before writing, so the index points at the line's first
				// byte.
				long prebuf_pos=fs.Length; //pos
				Int32 len=0;
				if (ConfigParser.Instance.ReadBoolValue("history_utf8history", false))
				{
					// The UTF-8 byte order mark is written only into an empty file, and the offset
					// moves past its three bytes so it stays outside the first line.
					if (ConfigParser.Instance.ReadBoolValue("history_utf8preamble", true) & (fs.Length<1))
					{
						byte[] prebuff={0xEF, 0xBB, 0xBF}; //for notepad reader/writer in current manner
						fs.Write(prebuff,0,prebuff.Length);
						prebuf_pos+=prebuff.Length;
					}

					dir=System.DateTime.Now.ToString()+dir;
					byte[] data1=System.Text.Encoding.UTF8.GetBytes(dir);
					fs.Write(data1,0,data1.Length);
					len=data1.Length;
					dir=msg+"\r\n";
					// The message is converted from UTF-16 to UTF-8; the CRLF inside it counts
					// toward len.
					byte[] data2=System.Text.Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(dir));
					fs.Write(data2,0,data2.Length);
					len+=data2.Length;
				}
				else
				{
					dir=System.DateTime.Now.ToString()+dir;
					// In the non-UTF-8 mode the timestamp is ASCII and the message uses the
					// configured code page, so len counts bytes in those encodings.
					byte[] data1=System.Text.Encoding.ASCII.GetBytes(dir);
					fs.Write(data1,0,data1.Length);
					len=data1.Length;
					dir=msg+"\r\n";
					byte[] data2=System.Text.Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), Encoding.Unicode.GetBytes(dir));
					fs.Write(data2,0,data2.Length);
					len+=data2.Length;
				}
				// The text file is closed before the index is opened; the finally block closes
				// whichever stream is still held, and a second Close on a FileStream is harmless.
				fs.Close();

				MemoryStream mfs = new MemoryStream();
				// Index record: offset of the line, then its byte length, both written via
				// bindata.WriteDWord.
				bindata.WriteDWord(mfs, prebuf_pos); //pos
				bindata.WriteDWord(mfs, len); 
				fs = new FileStream(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath)+aname+".idx",FileMode.Append, FileAccess.Write);
				fs.Write(mfs.GetBuffer(), 0, (int)mfs.Length);
				fs.Close();
			}
			catch (Exception e)
			{
				// Failures are only logged, so a message still reaches the dialog even when
				// writing history fails.
				ConfigParser.Instance.Log("! exception ["+e.Message+"]");
			}
			finally
			{
				if (fs!=null) fs.Close();
			}
		}

		#endregion

		#region configinterface
		/**
			* Show configuration panel
			*
			*  @access	public
			*/
		public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
		{
			// Stores the encoding mode in effect when the panel opens, for the comparison in
			// ReadConfig.
			wasUTF8=ConfigParser.Instance.ReadBoolValue("history_utf8history", false);
			fenlerenViewTreeSettings_Section section = new fenlerenViewTreeSettings_Section();
			section.name = ConfigParser.Instance.GetLangValue("[plug.hist]sect");

			// The two option boxes use the stored values as their defaults, so the panel shows
			// what is currently in effect.
			section.value = new string[6] { ConfigParser.Instance.ConstructCItem(section.name,"history_openwith","[plug.hist]open_with",40, fenlerenView.fenlerenViewControlTypes.Textbox,""),
				ConfigParser.Instance.ConstructCItem(section.name,"history_utf8preamble","[plug.hist]utf8preamble",10, fenlerenView.fenlerenViewControlTypes.Checkbox,"True"),
				ConfigParser.Instance.ConstructCItem(section.name,"history_utf8history","[plug.hist]utf8history",10, fenlerenView.fenlerenViewControlTypes.Checkbox,"False"),
				ConfigParser.Instance.ConstructCItem(section.name,"history_writehistory","[plug.hist]writehistory",10, fenlerenView.fenlerenViewControlTypes.Checkbox, ConfigParser.Instance.ReadBoolValue("history_writehistory", true).ToString()),
				ConfigParser.Instance.ConstructCItem(section.name,"history_loadlastmsg","[plug.hist]loadlastmsg",10, fenlerenView.fenlerenViewControlTypes.Checkbox, ConfigParser.Instance.ReadBoolValue("history_loadlastmsg", true).ToString()),
				ConfigParser.Instance.ConstructCItem(section.name,"history_loadlastmsgcount","[plug.hist]loadlastmsgcount",10, fenlerenView.fenlerenViewControlTypes.Textbox, ConfigParser.Instance.ReadConfigValue("history_loadlastmsgcount", "10"))};
			return section;
		}

		/**
			* Simlified version of ConfigControl function StartConfig
			*
			*  @access	public
			*/
		public fenlerenViewTreeSettings_Section MinimalConfig()
		{
			// Returns an empty section; this plugin offers no minimal settings.
			fenlerenViewTreeSettings_Section section = new fenlerenViewTreeSettings_Section();
			return section;
		}

		public void ReadConfig()
		{
			// Reapplies the settings after the panel closes, with the current field values as
			// fallbacks.
			_load=ConfigParser.Instance.ReadBoolValue("history_loadlastmsg", _load);
			_write=ConfigParser.Instance.ReadBoolValue("history_writehistory", _write);
			_msgcount=ConfigParser.Instance.ReadIntValue("history_loadlastmsgcount", _msgcount);
			// Switching encodings affects only lines written afterwards, so a file can end up
			// mixing both; the user gets a warning.
			if (wasUTF8!=ConfigParser.Instance.ReadBoolValue("history_utf8history", false)) MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]ob_mb_warning"), "History Warning");
			// No menu exists, e.g. on "MSP", so there is no label to update.
			if (itemopenwith==null) return;
			string str_oc_po = ConfigParser.Instance.ReadConfigValue("history_openwith", "");
			if (str_oc_po!="")
			{
				int lsp=str_oc_po.LastIndexOf("\\");
				if (lsp<0) lsp=str_oc_po.LastIndexOf("/");
				string str_oc_prg=str_oc_po.Substring(lsp+1);
				int tpp=str_oc_prg.LastIndexOf(".");
				if (tpp>=0) str_oc_prg=str_oc_prg.Substring(0, tpp);
				itemopenwith.Text=ConfigParser.Instance.GetLangValue("[plug.hist]open_with")+" "+str_oc_prg;
			}
			else
			{
				itemopenwith.Text=ConfigParser.Instance.GetLangValue("[plug.hist]open_with");
			}
		}

		/**
			* Called after the configuration is closed; nothing to do here.
			*
			*  @access	public
			*/
		public void CloseConfig(){}
		#endregion
	}
}
