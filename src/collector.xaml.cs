/*
 * A WPF window that lists the quests a player still has to reach before one fixed quest becomes
 * available. It reads the game server's locale and quest template JSON files plus a chosen profile
 * file. init runs first: it loads or asks for the profile path (kept in Collector.ini), finds the
 * game directory and builds the static lookup tables. GetQuests then turns the profile into quest
 * states, NeededForStart walks the prerequisite chain into questsNeeded, and ShowNeeded renders
 * it. questJSData must be loaded by init before GetQuests or Setup's reload can run.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Collector
{
    public partial class MainWindow : Window
	{
		public class QuestTask
        {
			public string id;
			public string name;
			public string trader;
		}


		/// <summary>
		/// An empty string means no profile is chosen yet; "xxx" marks a cancelled first-run
		/// selection so init stops.
		/// </summary>
		public static string ProfilePath = "";
		public static string ProfileText = "";
		/// <summary>
		/// Maps locale keys to display text: " name" keys with that suffix removed (quest id to
		/// title) and "&lt;id&gt; Nickname" keys kept whole for trader lookups.
		/// </summary>
		public static Dictionary<string, string> longnames = new Dictionary<string, string>();
		/// <summary>
		/// Quest id to display label: unstarted quests are wrapped in YYY…ZZZ markers, succeeded
		/// ones end in " (done)".
		/// </summary>
		public static Dictionary<string, string> questsNeeded = new Dictionary<string, string>();
		/// <summary>
		/// Quest id to state code: 2 started, 4 success, 5 fail, 0 for any other status.
		/// </summary>
		public static Dictionary<string, int> completedQuests = new Dictionary<string, int>();
		/// <summary>
		/// Quest id to trader nickname; the value is null when the locale has no nickname for the
		/// trader id.
		/// </summary>
		public static Dictionary<string, string> questTraders = new Dictionary<string, string>();

		public static SortedDictionary<string, string> sortedNeeds = new SortedDictionary<string, string>();


		/// <summary>
		/// Scratch field filled by TryGetValue in NeededForStart; it is null when a quest has no
		/// locale name.
		/// </summary>
		private string targetName;
		private string traderName;
		
		public static Dictionary<string, string> traderNames = new Dictionary<string, string>
        {
			{ "54cb50c76803fa8b248b4571", "Prapor" },
			{ "54cb57776803fa99248b456e", "Therapist" },
			{ "579dc571d53a0658a154fbec", "Fence" },
			{ "58330581ace78e27b8b10cee", "Skier" },
			{ "5935c25fb3acc3127c3d8cd9", "Peacekeeper" },
			{ "5a7c2eca46aef81a7ca2145d", "Mechanic" },
			{ "5ac3b934156ae10c4430e83c", "Ragman" },
			{ "5c0647fdd443bc2504c2d371", "Jaeger" },
			{ "638f541a29ffd1183d187f57", "Lightkeeper" }		
        };


		/// <summary>
		/// Clearing and font-size changes go through this list, but ShowNeeded writes only to index
		/// 0.
		/// </summary>
		public static List<ListBox> listboxes = new List<ListBox>();

		string playerSide = "";
		JObject questJSData;
		JObject profileJSData;
		public MainWindow()
		{
			InitializeComponent();
			listboxes = new List<ListBox> { list1 
			};
		}

		private void init(object sender, RoutedEventArgs e)
		{
			longnames.Clear();
			questsNeeded.Clear();
			completedQuests.Clear();
			questTraders.Clear();

			this.Width = 345;
			this.btnSetup.Content = "⚙";
			this.btnSetup.ToolTip = "Select profile";
			this.btnRefresh.Content = "↻";
			this.btnRefresh.ToolTip = "Reload\n(Be aware that the profile is only updated once per minute.)";

			// A stored path that no longer exists deletes the ini and closes the window, so the
			// next start prompts again.
			if (File.Exists("Collector.ini"))
			{
				ProfilePath = File.ReadAllText("Collector.ini");
				if (!File.Exists(ProfilePath))
				{
					MessageBox.Show("Profile Path was not found: " + ProfilePath);
					ProfilePath = "";
					File.Delete("Collector.ini");
					this.Close();
					return;
				}
			}

			// Setup leaves the path empty after an invalid pick, so the prompt repeats; a cancel
			// sets "xxx", which ends the loop.
			while (ProfilePath == "")
			{
				MessageBox.Show("For the first run you will have to select the user profile to use.\nThe file that contains the profile looks something like this: '66038d713c01f1d8b3f1a953.json', and it is located in [gamedir]\\user\\profiles\\\nIf there are multiple files, and you're not sure which one to use, take the newest one.\n[gamedir] is the directory that contains 'EscapeFromTarkov.exe'.\nFor subsequent starts the program will remember the location, and you can also chose a different profile from within the tracker (by clicing the gear button).", "Collector");

				Setup(null, null);
            }

			if (ProfilePath == "xxx")
				return;


			string basedir = ProfilePath.Substring(0, ProfilePath.LastIndexOf("\\") - 1) + "\\..\\..\\";

			// The app deletes the ini, starts a fresh copy of itself and shuts down, so the
			// first-run prompt appears again.
			if (!File.Exists(basedir + "EscapeFromTarkov.exe"))
			{
				MessageBox.Show("Game files not found.\n\nThe user profile should reside in [gamedir]\\user\\profiles\\\n[gamedir] is the directory that contains 'EscapeFromTarkov.exe'.", "Collector");
				File.Delete("Collector.ini");
				Process.Start(Application.ResourceAssembly.Location);
				Application.Current.Shutdown();
				return;
			}


			dynamic localesData = JsonConvert.DeserializeObject(File.ReadAllText(basedir + "Aki_Data\\Server\\database\\locales\\global\\en.json"));  //translations data
			
            
            foreach (JProperty row in localesData)
            {
				string key = row.Name;
				// A leading "+" is removed, so "+X name" and "X name" collapse to the same key,
				// and Add throws on that duplicate.
				if (key.StartsWith("+"))
					key = key.Substring(1);

				if (key.IndexOf(" name") != -1)
					longnames.Add(key.Replace(" name", ""), row.Value.ToString());

				if (key.IndexOf(" Nickname") != -1)
					longnames.Add(key, row.Value.ToString());

			}




			questTraders.Clear();

			questJSData = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(basedir + "Aki_Data\\Server\\database\\templates\\quests.json"));   //quest (template) data

          
            foreach (JProperty row in (dynamic)questJSData)
            {
				dynamic quest = questJSData[row.Name];
				string trader = "";

				// The trader nickname is looked up as "<traderId> Nickname", matching the keys
				// stored whole above.
				longnames.TryGetValue(String.Format("{0} Nickname", quest.traderId), out trader);
				questTraders.Add(row.Name, trader);
			}


			GetQuests();
		}

        /// <summary>
        /// With readProfile false the cached ProfileText is reparsed without touching the file.
        /// </summary>
        private void GetQuests( bool readProfile = true)
        {
			if (readProfile)
				ProfileText = File.ReadAllText(ProfilePath);  //personal data

			profileJSData = (JObject)JsonConvert.DeserializeObject(ProfileText);

			playerSide = profileJSData["characters"]["pmc"]["Info"]["Side"].ToString();

			this.Title = "Collector Quests for " + GetUsername(ProfileText);


			completedQuests.Clear();
			questsNeeded.Clear();

			dynamic quests = profileJSData["characters"]["pmc"]["Quests"];

			//Prepare completed quests

			DebugView("Search quest tasks", "QUESTS");

			// The profile may store a status as a name or as its numeric string, so both forms are
			// accepted.
			var resStarted = new List<string> { "Started", "2", "AvailableForFinish", "3" };
			var resSuccess = new List<string> { "Success", "4" };
			var resFail = new List<string> { "Fail", "5" };

			foreach (var row in quests)
			{
				int state = 0;
				string status = row.status.ToString();

				if (resStarted.Contains(status))
				{
					state = 2;
				}
				else if (resSuccess.Contains(status))
				{
					state = 4;
				}
				else if (resFail.Contains(status))
				{
					state = 5;
				}


				string qid = (string)row.qid;

				int val = 0;
				// If a quest id appears twice, the later entry's state wins.
				if (completedQuests.TryGetValue(qid, out val))
				{
					completedQuests[qid] = state;
				}
				else
				{
					completedQuests.Add(qid, state);
				}
			}


			// This quest is the root of the walk; only its prerequisites are added to
			// questsNeeded, not the quest itself.
			NeededForStart("5c51aac186f77432ea65c552"); 





			ShowNeeded();
		}




		/// <summary>
		/// Recurses depth-first over AvailableForStart conditions of kind "Quest". A prerequisite
		/// with state 0 gets a YYY…ZZZ label and is recursed, state 2 gets its plain name and is
		/// recursed, state 4 is marked done and not followed, and state 5 is skipped. The
		/// ContainsKey check stops shared prerequisites and cycles from being visited twice.
		/// </summary>
		private void NeededForStart(string qid)
        {
			dynamic newQuest = questJSData[qid];
			var req = newQuest.conditions.AvailableForStart;

			foreach(var r in req) {
				if (r._parent == "Quest")
				{
					string start = r._props.target;
					// targetName is overwritten by deeper calls, but each branch uses it before
					// recursing.
					longnames.TryGetValue(start, out targetName);
				
					if (!questsNeeded.ContainsKey(start))
					{
						int val = 0;
						completedQuests.TryGetValue(start, out val);

						if (val == 0  )
                        {
							questsNeeded.Add(start, "YYY" + targetName + "ZZZ");
							NeededForStart(start);
						}						
						else if (val == 2 )
                        {
							questsNeeded.Add(start, targetName ?? "");
							NeededForStart(start);
						}
						else if (val == 4)
						{
							questsNeeded.Add(start, targetName + " (done)");
						}
					}
				}
			}
			
		}

		/// <summary>
		/// Labels are sorted by text, so unstarted "YYY" labels group after started names that
		/// begin with earlier letters.
		/// </summary>
		private void ShowNeeded()
        {
			
			foreach (ListBox lb in listboxes)
			{
				lb.Items.Clear();
			}



			int cnt = 0;
			foreach (KeyValuePair<string, string> entry in questsNeeded.OrderBy(x => x.Value).ToDictionary(x => x.Key, x => x.Value))
			{
				// Done entries stay in questsNeeded for the walk but are neither shown nor
				// counted.
				if (entry.Value.Contains("(done)"))
					continue;

				string val = entry.Value;
				val = val.Replace("YYY", "(");
				val = val.Replace("ZZZ", ")");

				listboxes[0].Items.Add(val ?? "");
				cnt++;
			}


			// The summary line begins with "-", which ShowItemInfo uses to ignore clicks on it.
			listboxes[0].Items.Add(String.Format("- {0} quests left", cnt));
		}






		/// <summary>
		/// Writes the text to the trace listeners; type has no effect.
		/// </summary>
		private void DebugView(string txt, string type = "*")
		{
			Trace.Write(txt + "\n");

		}








		/// <summary>
		/// Accepts a file only if its raw text contains "\"aki\"", then saves its path to
		/// Collector.ini. When a profile was already loaded, the list reloads at once; on first
		/// run, init carries on after the loop. Cancelling with no path yet sets "xxx" and closes
		/// the window.
		/// </summary>
		private void Setup(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = "EFT Profiles (*.json)|*.json";
			dlg.Title = "Select your EFT profile. (Look in [gamedir]\\user\\profiles)";
			if (dlg.ShowDialog() == true)
			{
				if (File.ReadAllText(dlg.FileName).IndexOf("\"aki\"") != -1)
				{
					string old = ProfilePath;
					ProfilePath = dlg.FileName;
					File.WriteAllText("Collector.ini", ProfilePath);

					if (old != "")
					{
						list1.Items.Clear();
						GetQuests(true);
					}

					return;
				}

				MessageBox.Show("Invalid profile.\nProfiles are located in '[game folder]\\user\\profiles'.", "Collector");
				// Only the first-run prompt clears the path; a loaded profile is kept.
				if (profileJSData == null)
					ProfilePath = "";
			}
			else
            {
				// Cancelling while a profile is loaded keeps that profile.
				if (ProfilePath == "")
				{
					ProfilePath = "xxx";
					this.Close();
				}
			}



		}

		private void UpdSelection(object sender, RoutedEventArgs e)
		{

		}

		private void CopyList(object sender, RoutedEventArgs e)
		{
			// e is cast to KeyEventArgs, so this handler relies on receiving key events; Left
			// Ctrl+C copies every line, including the summary.
			if (Keyboard.IsKeyDown(Key.LeftCtrl) && ((KeyEventArgs)e).Key == Key.C)
			{
				Clipboard.SetText(String.Join(Environment.NewLine, list1.Items.Cast<string>()));
			}
		}

		private void UpdFull(object sender, RoutedEventArgs e)
		{

		}



		/// <summary>
		/// Scans the raw text for `"username": "abc",`: +12 skips the word and `": "`, and cutting
		/// one character before the comma drops the closing quote, giving "abc". A profile without
		/// "username" yields an empty string.
		/// </summary>
		private string GetUsername (string data)
		{
			string s = "";

			int idx = data.IndexOf("username");

			if (idx != -1)
            {
				s = data.Substring(idx + 12);
				s = s.Substring(0, s.IndexOf(",") - 1);
			}
			

			return s;
        }

		private void ChangeFontSize(object sender, MouseWheelEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl))
			{
				// Each Ctrl+wheel event changes the size by one point, keeping it between 6 and
				// 29.
				double newsize = list1.FontSize + Math.Sign(e.Delta);
				if (newsize > 5 && newsize < 30)
				{
					foreach (ListBox lb in listboxes)
					{
						lb.FontSize = newsize;
					}
				}
			}
		}




		private void UpdSize(object sender, SizeChangedEventArgs e)
		{



		}

		private void ShowItemInfo(object sender, MouseButtonEventArgs e)
		{
			var listBox = sender as ListBox;

			// The summary line and empty selections open nothing.
			if (listBox.SelectedItem == null)
				return;
			
			string itemName = listBox.SelectedItem.ToString();
			if (itemName.StartsWith("-"))
				return;

			// Strips the parentheses added to entries not yet started, for the message and the
			// wiki page.
			if (itemName.StartsWith("("))
				itemName = itemName.Substring(1,itemName.Length-2);

			string trader = "";

			foreach (KeyValuePair<string, string> item in questsNeeded)
			{
				// Labels are converted the same way ShowNeeded does, so they match the displayed
				// text; with no match the trader prefix stays empty.
				if (item.Value.Replace("YYY", "(").Replace("ZZZ", ")") == listBox.SelectedItem.ToString())
                {
					questTraders.TryGetValue(item.Key, out trader);

					// A null trader, from a missing key or a null value, becomes "".
					trader = (trader == null) ? "" : trader + ": ";

					break;
                }
			}


			

			// Only Yes opens the wiki page, with spaces in the name turned into underscores,
			// through the shell.
			if (MessageBox.Show(trader + itemName + "\n\n\nOpen Wiki page?", "Item info", MessageBoxButton.YesNoCancel, MessageBoxImage.Information, MessageBoxResult.OK) == MessageBoxResult.Yes)
			{
				if (itemName != null)
					Process.Start(new ProcessStartInfo("https://escapefromtarkov.fandom.com/wiki/"+ itemName.Replace(" ", "_")) { UseShellExecute = true });
			}
		}




	}
}
