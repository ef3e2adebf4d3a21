/*
 * Builds and runs the settings screen: a tab whose combo box picks a section and whose settings
 * tree shows that section's nodes. CreateConfig fills the main section from pipe-separated spec
 * strings, then asks each config-capable plugin for its own section, storing each section's node
 * collection by name. ReadConfig copies the chosen values back into ConfigParser and lets plugins
 * reread them, and DestroyConfig detaches and disposes the tab. CreateConfig must run first, since
 * the other public methods use the parent, tab and tree it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using OpenNETCF.WindowsCE;
using OpenNETCF.Win32;
using OpenNETCF.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using System.Windows.Forms;
using System.Drawing;
using dalreNor.Core;
using dalreNor.Interface;

namespace dalreNor.CfgView
{
	public class ConfigView
	{
		public fenlerenTab tabControl;
		public fenlerenViewTreeSettings treeSettings;
		public System.Windows.Forms.ComboBox cbSettings;
		private fenlerenTabItem ti;
		private int top_offset=0;

		private gsForm parent;
		
		private Hashtable controls=new Hashtable();
		private Hashtable sections=new Hashtable();

		public ConfigView()
		{
		}
		
		
		public void CreateConfig(gsForm par)
		{
			int top=2;
			int mult=1;
			
			// Sizes double in VGA mode unless the interface_force_qvgamode setting asks for the
			// smaller layout.
			if (ConfigParser.Instance.settings_vgamode & !ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode", false))
			{
				mult=2;
			}
			
			parent=par;
			
			tabControl=new fenlerenTab();
			tabControl.TabIcons=parent.tabControl.TabIcons;
			
			// The tab is sized to the parent before the sheet's client size is read for the combo
			// and the tree below.
			parent.ResizeTabControl(tabControl);
			
			top=2;
			
			ti=tabControl.AddItem( ConfigParser.Instance.GetLangValue("[stab]interface"),Color.LightGray );
			
			cbSettings=new ComboBox();
			cbSettings.Top=top;
			cbSettings.Width=ti.tabsheet.ClientRectangle.Width;
			cbSettings.Height*=mult;
			cbSettings.Left=0;
			cbSettings.TextChanged+=new EventHandler(cbSettings_TextChanged);
			
			ti.tabsheet.Controls.Add(cbSettings);
			
			top+=cbSettings.Height;
			
			// The tree starts below the combo, and top_offset keeps that position for Resize.
			top_offset=top;
						
			Rectangle cl_r = new Rectangle(0,top,ti.tabsheet.ClientRectangle.Width-2,ti.tabsheet.ClientRectangle.Height-top-2);
			// Row height 16, doubled in VGA mode.
			treeSettings = new fenlerenViewTreeSettings(cl_r,16*mult);
			treeSettings.Images=parent.treeView.Images;
			treeSettings.DefaultBackColor=Color.FromArgb(236,253,242);
			
			ti.tabsheet.Controls.Add(treeSettings);
			
			treeSettings.templates[0].ForeColor = Color.FromArgb(54,108,0);
			
			// The main page's nodes go into the current collection, which AddNewSection then files
			// under the main section name.
			AddMainPage();
			AddNewSection(ConfigParser.Instance.GetLangValue("[s]mainsettings"));
			
			// Only plug-ins that implement dalreNorConfigControlPlugin add a page. If a plug-in
			// returns an empty name, nothing is added for it.
			IDictionaryEnumerator TmpEnum = Global.Plugins._plugins.GetEnumerator();

			while (TmpEnum.MoveNext())
			{
				Type[] Interfaces = TmpEnum.Value.GetType().GetInterfaces();
				foreach (Type I in Interfaces)
				{
					if (I == typeof(dalreNorConfigControlPlugin))
					{
						fenlerenViewTreeSettings_Section set=(TmpEnum.Value as dalreNorConfigControlPlugin).StartConfig(tabControl);
						if (set.name!=string.Empty)
						{
							// CreateNewNodes is called before the plugin's entries are added, and
							// AddNewSection then files whatever GetNodes returns under the
							// plugin's name.
							treeSettings.CreateNewNodes();
							treeSettings.AddSettingsNode(set.value);
							// AddNewSection sets the combo text, so the last section added is the
							// one shown. The assignment after the loop then switches back to the main section.
							AddNewSection(set.name);
						}
					}
				}
			}
			
			treeSettings.ForceRefreshItems();
			cbSettings.Text=ConfigParser.Instance.GetLangValue("[s]mainsettings");
			ShowConfig();
		}
		
		public void Resize()
		{
			parent.ResizeTabControl(tabControl);
		
			// Same geometry as in CreateConfig, recomputed for the new sheet size.
			Rectangle cl_r = new Rectangle(0,top_offset,ti.tabsheet.ClientRectangle.Width-2,ti.tabsheet.ClientRectangle.Height-top_offset-2);
			treeSettings.SetSize(cl_r);
			treeSettings.ForceRefreshItems();
		}
		
		
		private void cbSettings_TextChanged(object sender, EventArgs e)
		{ 
			// Text that names no stored section, such as partial typing, is ignored.
			fenlerenViewNodeCollection nc=(fenlerenViewNodeCollection)sections[cbSettings.Text];
			if (nc==null) return;
			
			treeSettings.SetNodes(nc);
			treeSettings.ForceRefreshItems();
			treeSettings.Invalidate(); 
		}
		
		/// <summary>
		/// Hashtable.Add throws ArgumentException when the name is already present, so two sections
		/// cannot share a name. Setting Text fires cbSettings_TextChanged, which shows the
		/// collection just stored.
		/// </summary>
		private void AddNewSection(string sect)
		{
			cbSettings.Items.Add(sect);
			
			fenlerenViewNodeCollection nc=treeSettings.GetNodes();
			sections.Add(sect,nc);
			
			cbSettings.Text=sect;
		}
		
		/// <summary>
		/// Replaces {0} in dt[index] with the names of files in the application folder that match
		/// mask, joined with '|'. This overload keeps only dot-separated piece number part of each
		/// name, so english.lang with part 0 gives english. No matches replace {0} with an empty
		/// string.
		/// </summary>
		private void FillByMask(string[] dt, int index, string mask, int part)
		{
			string list=string.Empty;
			string[] files=System.IO.Directory.GetFiles(ConfigParser.Instance.settings_apppath,mask);
			FileInfo fi;
			foreach (string file in files)
			{
				fi=new FileInfo(file);
				if (list!=string.Empty) list+="|";
				list+=fi.Name.Split('.')[part];
			}
			
			dt[index]=string.Format(dt[index],list);
		}
		
		/// <summary>
		/// Same as the overload above, but lists whole file names with their extensions, in the
		/// order Directory.GetFiles returns them.
		/// </summary>
		private void FillByMask(string[] dt, int index, string mask)
		{
			string list=string.Empty;
			string[] files=System.IO.Directory.GetFiles(ConfigParser.Instance.settings_apppath,mask);
			FileInfo fi;
			foreach (string file in files)
			{
				fi=new FileInfo(file);
				if (list!=string.Empty) list+="|";
				list+=fi.Name;
			}
			
			dt[index]=string.Format(dt[index],list);
		}
		
		private void AddMainPage()
		{
			string mainsect=ConfigParser.Instance.GetLangValue("[s]mainsect");
			string dlgsect=ConfigParser.Instance.GetLangValue("[s]dialogsect");
			string notifysect=ConfigParser.Instance.GetLangValue("[s]notifysect");
			string contsect=ConfigParser.Instance.GetLangValue("[s]contsect");
			
			// Positions in this array are hard-coded below: 7 is the language file, 21 the view
			// style, and 27 and 29 the two sound files, each holding a {0} to fill. Inserting or
			// removing an entry before them shifts those indices. Entries built with
			// ConstructCItem take their defaults from current form or parser values.
			string[] conf=new string[]{
					mainsect+"|interface_view_pck_stat|[s]viewstat|10|1|True",
					mainsect+"|interface_showtime_in_log|[s]showtimeinlog|10|1|True",
					contsect+"|interface_disablegroups|[s]disablegroups|10|1|False",
					mainsect+"|interface_disablewelcomescreen|[s]disablewelcomescreen|10|1|False",
					mainsect+"|interface_logname|[s]logname|30|2|You",
					contsect+"|interface_hide_empty_groups|[s]hideemptygroups|10|1|True",
					contsect+"|interface_columnscount|[s]columncount|10|3|2|1|2",
					mainsect+"|interface_langfile|[s]langfile|30|3|english.lang|{0}",
					mainsect+"|interface_show_tray_icon|[s]show_tray_icon|10|1|False",
					mainsect+"|interface_taskbar_icon_position|[s]taskbar_icon_position|10|2|16",
					contsect+"|interface_cl_filter|[s]show_cl_filter|10|1|True",
					contsect+"|interface_hideoffline|[s]hideoffline|10|1|False",
					dlgsect+"|interface_always_show_inputbox|[s]alwaysshowinputbox|10|1|False",
					dlgsect+"|interface_show_sendbutton|[s]showsendbutton|10|1|True",
					 ConfigParser.Instance.ConstructCItem(dlgsect, "interface_use_shift_combo", "interface_use_shift_combo", 10, fenlerenViewControlTypes.Checkbox, parent.interface_use_shift_combo.ToString()),
					
				dlgsect+"|interface_send_by_enter|[s]usedenter|10|1|True",
					dlgsect+"|interface_send_by_denter|[s]use_double_enter|10|1|False",
					dlgsect+"|interface_msgfontsize|[s]msgfontsize|10|2|8",
					dlgsect+"|interface_textboxheight|[s]textboxheight|10|2|32",
					dlgsect+"|interface_showtime|[s]showtime|10|1|True",
					dlgsect+"|interface_scrollbarwidth|[s]scrollbarwidth|10|2|-1",
					dlgsect+"|interface_viewstyle_current|[s]viewstyle|30|3|default|{0}",
					dlgsect+"|interface_hide_protocols_in_dialog_mode|[s]hideprotbutton|10|1|True",
					
					notifysect+"|interface_disableallnotify|[s]disableallnotify|10|1|False",
					notifysect+"|interface_enablestatusnotify|[s]enablestatusnotify|10|1|False",
					notifysect+"|interface_onlyactivesnotify|[s]onlyactivesnotify|10|1|False",
					notifysect+"|interface_playsound|[s]playsound|10|1|True",
					notifysect+"|interface_sounds_incoming|[s]playsound_incoming|30|3||{0}",
					notifysect+"|interface_playsound_gotonline|[s]playsound_gotonline|10|1|False",
					notifysect+"|interface_sounds_gotonline|[s]playsound_gotonline_file|30|3||{0}",
				
					contsect+"|interface_show_xstatus|[s]show_xstatus_ico|10|1|True",
					contsect+"|interface_show_clientico|[s]showclientico|10|1|True",
					
					ConfigParser.Instance.ConstructCItem(contsect, "interface_show_xstatus_and_client", "interface_show_xstatus_and_client", 10, fenlerenViewControlTypes.Checkbox, parent.interface_show_xstatus_and_client.ToString()),
					ConfigParser.Instance.ConstructCItem(contsect, "interface_override_status_by_xstatus", "interface_override_status_by_xstatus", 10, fenlerenViewControlTypes.Checkbox, parent.interface_override_status_by_xstatus.ToString()),
					ConfigParser.Instance.ConstructCItem(dlgsect, "interface_animate_smileys", "interface_animate_smileys", 10, fenlerenViewControlTypes.Checkbox, ConfigParser.Instance.ReadConfigValue("interface_animate_smileys","True")),
					ConfigParser.Instance.ConstructCItem(mainsect, "interface_codepage", "interface_codepage", 20, fenlerenViewControlTypes.Textbox, ConfigParser.Instance.settings_codepage.ToString()),
					
					ConfigParser.Instance.ConstructCItem(contsect, "interface_save_autoadded", "interface_save_autoadded", 10, fenlerenViewControlTypes.Checkbox, parent.interface_save_autoadded.ToString()),
					ConfigParser.Instance.ConstructCItem(contsect, "interface_showcounters", "interface_showcounters", 10, fenlerenViewControlTypes.Checkbox, parent.interface_showcounters.ToString()),
					
					ConfigParser.Instance.ConstructCItem(contsect, "interface_collapse_groups", "interface_collapse_groups", 10, fenlerenViewControlTypes.Checkbox, parent.interface_collapse_groups.ToString())
					
				};
			
			FillByMask(conf,7,"*.lang");
			
			//notify
			FillByMask(conf,27,"*.wav");
			FillByMask(conf,29,"*.wav");
			
			// Only visible dalreNorDialogInfo entries become view-style choices. Keys are joined with
			// "|", in the order the hashtable returns them.
			IDictionaryEnumerator d=dalreNor.Core.Global.RegisteredDialogs.Values.GetEnumerator();
			
			string dlglist=string.Empty;
			
			while (d.MoveNext())
			{
				// The type test is exact, so entries of types derived from dalreNorDialogInfo are
				// skipped too.
				if (d.Value.GetType() == typeof(dalreNorDialogInfo)) 
				{
					dalreNorDialogInfo dlg=(dalreNorDialogInfo)d.Value;
					if (dlg.Hidden == false)
					{
						if (dlglist!=string.Empty) dlglist+="|";
						dlglist+=(string)d.Key;
					}
				}
			}
			
			conf[21]=string.Format(conf[21],dlglist);
			dlglist=string.Empty;
			
			// All entries go into the tree at once, after every placeholder has been filled.
			treeSettings.AddSettingsNode(conf);
		}

		/// <summary>
		/// Controls[0] is the first control added to the selected sheet; on the interface tab that
		/// is cbSettings.
		/// </summary>
		public void ShowConfig()
		{
			parent.Controls.Add(tabControl);
			tabControl.Selected.tabsheet.Controls[0].Focus();
		}
		
		public void HideConfig()
		{
			parent.Controls.Remove(tabControl);
		}

		/// <summary>
		/// The picker opens on the stored tab background colour, white when none is stored, and
		/// only acknowledges OK.
		/// </summary>
		private void btn_Click(object sender, EventArgs e)
		{
			OpenNETCF.Windows.Forms.ColorDialog cd=new OpenNETCF.Windows.Forms.ColorDialog();
			cd.AllowFullOpen=false;
			cd.Color = Utils.ColorFromString(ConfigParser.Instance.ReadConfigValue("interface_tab_backcolor","255,255,255"));
			if (cd.ShowDialog()==DialogResult.OK)
			{
				MessageBox.Show("ok!");
			}

		}

		/// <summary>
		/// ReadSettings runs first. The loop then writes the selected_value of each non-group,
		/// non-Caption node into ConfigParser under dt.value[1], across every section and not just
		/// the one shown.
		/// </summary>
		public void ReadConfig()
		{
			treeSettings.ReadSettings();
			
			foreach (fenlerenViewNodeCollection nodes in sections.Values)
			{
				for (int a=0; a<nodes.Values.Count; a++)
				{
					fenlerenViewTreeNode node=nodes.Values[a];
					if (node.IsGroup == false)
					{
						fenlerenViewTreeSettingsData dt=(fenlerenViewTreeSettingsData)node.Tag;
                        if (dt.ControlStyle != fenlerenViewControlTypes.Caption) ConfigParser.Instance[dt.value[1]]=dt.selected_value;
					}
				}
			}
			
			IDictionaryEnumerator TmpEnum = Global.Plugins._plugins.GetEnumerator();
						
			while (TmpEnum.MoveNext())
			{
				Type[] Interfaces = TmpEnum.Value.GetType().GetInterfaces();
				foreach (Type I in Interfaces)
				{
					if (I == typeof(dalreNorConfigControlPlugin))
					{
						// A plugin that throws is logged with its name and stack trace, and the
						// remaining plugins still reread.
						try
						{
							(TmpEnum.Value as dalreNorConfigControlPlugin).ReadConfig();
						}
						catch (Exception ex)
						{
							ConfigParser.Instance.Log("exception "+ex.Message+" on ReadConfig."+( TmpEnum.Value as dalreNorPlugin).Name());
							ConfigParser.Instance.Log(ex.StackTrace);
						}
					}
				}
			}
			
			// The codepage is cached from the value just written, with 1251 when none is set. The
			// reload notification goes out only after all values are in place.
			ConfigParser.Instance.settings_codepage=ConfigParser.Instance.ReadIntValue("interface_codepage", 1251);
			Global.NotifyQueue.onReloadConfig (null); 


		}
		
		public void DestroyConfig()
		{
			parent.Controls.Remove(tabControl);
			for (int i=0; i<tabControl.Count; i++)
			{
				// A tab with a Tag is taken to belong to a config plugin and gets CloseConfig
				// before its controls are detached.
				object tag=tabControl.GetItem(i).Tag;
				if (tag!=null)
				{
					(tag as dalreNorConfigControlPlugin).CloseConfig();
				}
				// A copy is walked, so every control is reached while the sheet's own collection
				// shrinks.
				foreach (System.Windows.Forms.Control ctl in new ArrayList(tabControl.GetItem(i).tabsheet.Controls))
				{
					tabControl.GetItem(i).tabsheet.Controls.Remove(ctl);
                    ctl.Parent=null;
				}
			}
			
			tabControl.Dispose();
			
			// Forces the objects just released to be collected right away.
			GC.Collect();
		}
	}
}
