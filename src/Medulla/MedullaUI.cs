/*
 * Builds the Medulla user interface on CycleGUI. The main panel lists the script engine's IO
 * objects and offers a toolbox of single-instance tool panels: settings, monitor plots, a command
 * terminal, a Hedingben table, DObject recording and playback, and a DLog text viewer. StartLocal
 * loads or creates medullaconsole.json, configures the local window and tray menu, then creates
 * the main panel and a thread that reapplies forced field values. StartRemote serves a web
 * terminal whose START button moves every panel onto that client, and the main panel's quit
 * handler moves them back to the local terminal. The forces dictionary and the monitor watch list
 * are shared by the per-object detail panels, the Monitor panel and the background thread.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CycleGUI;
using CycleGUI.Terminals;
using FundamentalLib;
using FundamentalLib.Utilities;
using MedullaCore;
using Newtonsoft.Json;

namespace Medulla
{
	/// <summary>
	/// Every method and panel field here is static, so one set of panels is shared by the local
	/// terminal and any remote terminal.
	/// </summary>
	public class MedullaUI
	{
		/// <summary>
		/// These Win32 calls show or hide the process console, both at start-up and from the tray
		/// menu items.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern IntPtr GetConsoleWindow();

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		/// <summary>
		/// These are ShowWindow command values; StartLocal picks one of them from
		/// HideConsoleOnStart.
		/// </summary>
		private const int SW_HIDE = 0;
		private const int SW_SHOW = 5;

		/// <summary>
		/// Set by StartLocal from the JSON file or from defaults; it stays null before StartLocal
		/// runs.
		/// </summary>
		internal static ConsoleConfig consoleconfig;
		/// <summary>
		/// Monitor panel; it is null while closed, so the toolbox either creates it or brings it to
		/// the front.
		/// </summary>
		static Panel statPanel = null;

		/// <summary>
		/// Describes one reflected IOObject field. func renders it as text for the table, and fval
		/// returns the raw value for plots and watch checks. update prompts for a forced value and
		/// registers it. force keeps the text last entered and is shown beside the value.
		/// </summary>
		internal class MonitoredField
		{
			public string name;
			public string desc;

			public Func<string> func, update;
			public string force;
			public Medulla.Types.IOObjectWatch watch;
			public Func<object> fval;
			/// <summary>
			/// Key in the form "ObjectName.FieldName", used for both viewSources and forces.
			/// </summary>
			public string key;
			public bool isprimitive;
			public bool iscollection;
		}

		/// <summary>
		/// Tool panels opened from the toolbox. Each is reset to null when its panel closes, which
		/// is how the toolbox decides between creating it and bringing it to the front.
		/// </summary>
		static Panel hedingben = null;
		static Panel terminal = null;
		static Panel dobjects = null;
		static Panel dLog = null;
		/// <summary>
		/// One detail panel per IO object; the entry is removed when that panel closes.
		/// </summary>
		static Dictionary<Medulla.Types.IOObject, Panel> panelDict = new();

		/// <summary>
		/// Makes StartRemote register the web panel and file routes only on the first call.
		/// </summary>
		static bool remoteStarted = false;
		public static void StartRemote()
		{
			if (remoteStarted)
				return;

			remoteStarted = true;

			// The main panel must exist before START can move it to a remote terminal.
			PrepareMainPanel();
			// Panel shown to each web client. Pressing START makes the client's terminal
			// GUI.defaultTerminal, moves the main panel, every script object, the detail panels
			// and the open tool panels onto it, then closes this welcome panel.
			Terminal.RegisterRemotePanel(t => pb =>
			{
				pb.Panel.ShowTitle("Medulla WebUI");
				pb.Label("Welcome to Medulla WebUI");

				if (pb.Button("START"))
				{
					GUI.defaultTerminal = pb.Panel.Terminal;

					mainpanel?.SwitchTerminal(pb.Panel.Terminal);
					foreach (var obj in Medulla.Core.MedullaScriptEngine.Objects.Values)
					{
						obj?.SwitchTerminal(pb.Panel.Terminal);
					}
					foreach (var panel in panelDict.Values)
					{
						panel?.SwitchTerminal(pb.Panel.Terminal);
					}

					statPanel?.SwitchTerminal(pb.Panel.Terminal);
					hedingben?.SwitchTerminal(pb.Panel.Terminal);
					terminal?.SwitchTerminal(pb.Panel.Terminal);
					dobjects?.SwitchTerminal(pb.Panel.Terminal);
					dLog?.SwitchTerminal(pb.Panel.Terminal);

					pb.Panel.Exit();
				}
			});

			// Starts the web terminal on MedullaIO.WPort with the embedded icon and sets the
			// internal API port as the fallback proxy.
			WebTerminal.Use(MedullaIO.WPort, null, null, icoBytes);
			LeastServer.SetFallbackProxy(MedullaIO.InternalApiPort);

			// The debug web build is served under /debug only if that folder exists; /files always
			// serves the htdocs folder next to the executable.
			if (Directory.Exists(@"D:\src\CycleGUI\Emscripten\WebDebug"))
				LeastServer.AddServingFiles("/debug", @"D:\src\CycleGUI\Emscripten\WebDebug");
			LeastServer.AddServingFiles("/files", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "htdocs"));
		}

		static Panel mainpanel = null;

		/// <summary>
		/// Creates the main panel once. Its quit handler moves the main panel, script objects,
		/// detail panels and open tool panels back to the local terminal.
		/// </summary>
		private static void PrepareMainPanel()
		{
			if (mainpanel != null)
				return;

			mainpanel = GUI.PromptPanel(MainPanelHandler());
			mainpanel.IfTerminalQuit(() =>
			{
				mainpanel.SwitchTerminal(GUI.localTerminal);
				foreach (var obj in Medulla.Core.MedullaScriptEngine.Objects.Values)
				{
					obj.SwitchTerminal(GUI.localTerminal);
				}
				foreach (var panel in panelDict.Values)
				{
					panel.SwitchTerminal(GUI.localTerminal);
				}

				statPanel?.SwitchTerminal(GUI.localTerminal);
				hedingben?.SwitchTerminal(GUI.localTerminal);
				terminal?.SwitchTerminal(GUI.localTerminal);
				dobjects?.SwitchTerminal(GUI.localTerminal);
				dLog?.SwitchTerminal(GUI.localTerminal);
			});
		}

		public static Panel MainPanel { get => mainpanel; }

		internal static byte[] icoBytes;
		/// <summary>
		/// Loads the first manifest resource whose name contains ".ico"; First throws if there is
		/// none. It also counts DLog messages of type "$dobject&gt;text" into recorded, which the
		/// DObjects panel shows and resets.
		/// </summary>
		static MedullaUI()
		{
			Stream icoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Assembly.GetExecutingAssembly().GetManifestResourceNames().First(p => p.Contains(".ico")));
			icoBytes = new BinaryReader(icoStream).ReadBytes((int)icoStream.Length);
			DLog.MessagePosted += item =>
			{
				if (item.type == "$dobject>text")
					recorded++;
			};
		}

		static int recorded = 0;


		public static void StartLocal()
		{
			string local_fn = "medullaconsole.json";
			// The config lives in the working directory. When it is missing, the defaults are
			// written out so the file can be edited for the next start.
			if (File.Exists(local_fn))
			{
				consoleconfig = JsonConvert.DeserializeObject<ConsoleConfig>(File.ReadAllText(local_fn));
			}
			else
			{
				consoleconfig = new ConsoleConfig();
				var json = JsonConvert.SerializeObject(consoleconfig, Formatting.Indented);
				File.WriteAllText(local_fn, json);
			}

			ShowWindow(GetConsoleWindow(), consoleconfig.HideConsoleOnStart ? SW_HIDE : SW_SHOW);
			LocalTerminal.SetIcon(icoBytes, "Medulla");
			LocalTerminal.AddMenuItem("Exit", LocalTerminal.Terminate);
			LocalTerminal.AddMenuItem("Show Console", () => ShowWindow(GetConsoleWindow(), SW_SHOW));
			LocalTerminal.AddMenuItem("Hide Console", () => ShowWindow(GetConsoleWindow(), SW_HIDE));
			// Pointer size picks the title suffix: 4 bytes gives "x86", anything else gives "x64".
			LocalTerminal.SetTitle("Medulla2-" + (IntPtr.Size == 4 ? "x86" : "x64") + ", CI=" + MedullaIO.CompileInfo);
			LocalTerminal.Start(consoleconfig.MinimizeToTray);

			// In headless mode neither the main panel nor the monitor thread is created.
			if (LocalTerminal.Headless)
				return;

			PrepareMainPanel();

			// Roughly every 100 ms this thread runs every registered force, so a forced field is
			// rewritten even when object code changes it between UI frames.
			Thread th = new Thread(() =>
			{
				while (true)
				{
					Thread.Sleep(100);
					foreach (var force in forces.Values)
					{
						force();
					}
				}
			}) { Name = "MedullaMonitor" };
			th.Start();
		}

		/// <summary>
		/// Runs a command as the Terminal panel does and gives what it shows: a collection item by
		/// item, or " > error:" and the message.
		/// </summary>
		internal static string RunCommand(string content)
		{
			try
			{
				var ret = Medulla.Core.MedullaScriptEngine.ExecuteCommand(content);

				// Only results implementing generic ICollection<> are listed item by item; for
				// example, a List<int> {3,4} gives "Array [2]:", "[0]: 3", "[1]: 4". Strings and
				// other plain enumerables fall through to ToString.
				if (ret != null && ret.GetType().GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>)) && ret is System.Collections.IEnumerable enumerable)
				{
					var list = new List<string>();

					foreach (var item in enumerable)
					{
						list.Add(item?.ToString() ?? "null");
					}

					var sb = new StringBuilder();
					sb.AppendLine($"Array [{list.Count}]:");
					for (int i = 0; i < list.Count; i++)
					{
						sb.AppendLine($"[{i}]: {list[i]}");
					}

					return sb.ToString();
				}
				else
				{
					// A null result, such as from a void command, is shown as " > void return ".
					return ret?.ToString() ?? " > void return ";
				}

			}
			catch (Exception ex)
			{
				// Script exceptions are logged with their stack trace and returned as text instead
				// of being rethrown, so the Terminal panel keeps running.
				DLog.Log($"Medulla2 Script Error:{ex.Message}, Stack:\n{ex.StackTrace}.");
				return " > error:" + ex.Message;
			}
		}

		static string JoinWrapper<T>(string a, IEnumerable<T> b) { return string.Join(a, b); }

		/// <summary>
		/// Maps "Object.Field" to an action that writes the chosen value. MonitoredField.update
		/// fills it, empty input removes the entry, and both the monitor thread and the field table
		/// run it.
		/// </summary>
		static ConcurrentDictionary<string, Action> forces = new();

		/// <summary>
		/// viewSources is created once per handler and captured by both the detail-panel tables and
		/// the Monitor panel, so watches added in one appear in the other.
		/// </summary>
		private static PanelBuilder.CycleGUIHandler MainPanelHandler()
		{
			ConcurrentDictionary<string, MonitoredField> viewSources = new();

			return pb =>
			{
				pb.Panel.ShowTitle("Medulla Shim");

				// Names are taken again on every frame, and objidx indexes this snapshot.
				var objectNames = Medulla.Core.MedullaScriptEngine.Objects.Keys.ToArray();
				var objidx = pb.ListBox("IOObjects", objectNames, 5);

				// toolboxid follows the button order: 0 settings, 1 monitor, 2 terminal, 3
				// Hedingben, 4 DObjects, 5 DLog.
				if (pb.ButtonGroup("Toolbox", ["\uf013 Setting", "\uf1fe Monitor", "\uf120 Terminal", "\uf00b Hedingben", "\uf1c0 DObject", "\uf1da DLog Viewer"], out int toolboxid))
				{
					if (toolboxid == 0)
					{
						// runOnStartup exists only for this prompt, so the toggle starts unchecked
						// each time settings are opened.
						bool runOnStartup = false;
						GUI.PromptAndWaitPanel(pb_setting =>
						{
							pb_setting.Panel.ShowTitle("Medulla Settings");
							pb_setting.DisplayFileLink("startup.iocmd", "Edit Startup Script");
							pb_setting.Toggle("Run on startup", ref runOnStartup);
							if (pb_setting.Closing())
								pb_setting.Panel.Exit();
						});

						Console.WriteLine("done");
					}

					if (toolboxid == 1)
					{
						if (statPanel == null)
						{
							statPanel = GUI.DeclarePanel().ShowTitle("Monitor").SetDefaultDocking(Panel.Docking.DockRight, true);
							// freeze only stops the per-frame Repaint call; the watch list keeps
							// its entries.
							bool freeze = false;
							statPanel.Define(statPb =>
							{
								if (statPb.Button(freeze ? "Resume All" : "Pause All"))
								{
									freeze = !freeze;
								}
								statPb.SameLine(10);
								statPb.Label($"Monitoring {viewSources.Values.Count} variables");
								foreach (var a in viewSources.Values)
								{
									// Primitive values are plotted as numbers: a bool gives 1 or
									// 0, and an int 7 becomes 7f through Convert.ToSingle. Other
									// values are plotted as text, with null as "*null". When
									// MiniPlot returns true, the watch is removed.
									object o = a.fval();
									string listval = a.key + " \uf070";
									if (a.isprimitive)
									{
										Single oo = (o is bool b) ? (b ? 1 : 0) : Convert.ToSingle(o);
										if (statPb.MiniPlot(listval, oo))
											viewSources.TryRemove(a.key, out var removed);
									}
									else
									{
										if (statPb.MiniPlot(listval, (o?.ToString() ?? "*null")))
											viewSources.TryRemove(a.key, out var removed);
									}
								}

								if (!freeze)
									statPb.Panel.Repaint();

								// Clearing statPanel lets the next Monitor click build a fresh
								// panel.
								if (statPb.Closing())
								{
									statPb.Panel.Exit();
									statPanel = null;
								}
							});
						}
						else
						{
							statPanel.BringToFront();
						}
					}

					if (toolboxid == 2)
					{
						if (terminal == null)
						{
							terminal = GUI.DeclarePanel().ShowTitle("Terminal").SetDefaultDocking(Panel.Docking.DockRight, true);

							// Holds the last command and RunCommand's reply, which are passed to
							// ChatBox on each frame.
							string[] appending = null;
							terminal.Define(terminalpb =>
							{
								var (input, content) = terminalpb.ChatBox("Console", appending, 18);
								if (input)
								{
									// The reply comes from RunCommand, so errors appear in the
									// chat as " > error:" text.
									appending = [content, RunCommand(content)];
									terminalpb.Panel.Repaint(true);
								}

								if (terminalpb.Closing())
								{
									terminalpb.Panel.Exit();
									terminal = null;
								}
							});
						}
						else
						{
							terminal.BringToFront();
						}
					}

					if (toolboxid == 3)
					{
						if (hedingben == null)
						{
							// Hedingben has a close check but no front-bringing branch. The layout
							// is re-applied every frame, and the table is rebuilt from
							// Hedingben.Dump each time.
							hedingben = GUI.PromptPanel(hdbPb =>
							{
								if (hdbPb.Closing())
								{
									hdbPb.Panel.Exit();
									hedingben = null;
									return;
								}

								hdbPb.Panel.TopMost().SetDefaultDocking(Panel.Docking.DockNone).ShowTitle("Hedingben").InitSize(520, 200).InitPos(false, -32, 32, 1, 0, 1, 0);

								// Item3 is formatted as clock time to the millisecond, and Item2
								// is the content; clicking a content cell opens it as rich text.
								var textContent = Hedingben.Dump().Select(kvp => (kvp.Value.Item3.ToString("HH:mm:ss.fff"), kvp.Key, kvp.Value.Item2)).ToList();
								hdbPb.Table("Text", ["Time", "Tag", "Content"], textContent.Count, (row, i) =>
								{
									(string time, string tag, string content) = textContent[i];
									row.Label(time);
									row.Label(tag);
									if (row.Label(content))
									{
										UITools.RichText("Hedingben " + time, content);
									}
								}, 0, true);

								hdbPb.Panel.Repaint();
							});
						}
					}

					if (toolboxid == 4)
					{
						if (dobjects == null)
						{
							// These locals are captured by both the panel handler and the playback
							// thread. playLock guards cache, playid and autoPlayStartId while
							// records are loaded, reposted or repositioned.
							dobjects = GUI.DeclarePanel().ShowTitle("DObjects").SetDefaultDocking(Panel.Docking.DockRight, true);

							// playid is the index of the last reposted record, with -1 meaning
							// before the first. autoPlayStartId is the record whose time is the
							// auto-play origin, and stDt is the wall-clock moment of that origin.
							DObject.PostItem[] cache = null;
							int playid = -1;
							object playLock = new();

							int autoPlayStartId = -1;
							bool restart_play = false;
							DateTime stDt = DateTime.Now;

							// Half-width in records for the range zip; the drag limits it to 1
							// through 100.
							float frame_rng = 50;

							bool manual = true;

							Thread th = null;
							bool paused = true;
							bool repeat = true;

							dobjects.Define(pb2 =>
							{
								var dobjs = DObject.dobjs.Values.ToArray();

								pb2.CollapsingHeaderStart("View");
								pb2.Table("Medulla DObject List", ["Name", "Peek", "Record"], dobjs.Length, (row, i) =>
								{
									row.Label(dobjs[i].myName);
									if (row.ButtonGroup(["\uf06e"]) == 0)
									{
										// Peek waits up to 1000 ms for data, then shows at most
										// the first 100 bytes in hex.
										if (dobjs[i].Wait(1000))
										{
											string sumUp = $"Get from {dobjs[i].myName}:\r\n" +
											$"[{string.Join(" ", dobjs[i].Reader(0, Math.Min(100, dobjs[i].mySz)).Invoke().Select(p => $"{p:X2}"))}]";

											UITools.Alert(sumUp, "Alert");
										}
										else
										{
											UITools.Alert("`" + dobjs[i].myName + "` didn't get anything in 1000ms", "Alert");
										}
									}
									// The checkbox writes straight into the object's Recording
									// field, just as the Record All and Stop All buttons do.
									row.Checkbox(ref dobjs[i].Recording);
								}, 0, false);

								if (pb2.ButtonGroup("Action", ["Record All", "Stop All"], out int dobjactionid))
								{
									if (dobjactionid == 0)
									{
										foreach (var dobj in dobjs)
											dobj.Recording = true;
									}
									if (dobjactionid == 1)
									{
										foreach (var dobj in dobjs)
											dobj.Recording = false;
									}
								}
								pb2.Label($"Recorded {recorded} items");
								pb2.DisplayFileLink(Path.Combine(Directory.GetCurrentDirectory(), "dlog"), $"Recording dir `./dlog/`");

								if (pb2.Button("Drop all"))
								{
									MedullaUtilities.ClearRecordings();
									recorded = 0;
								}

								// Recording is stopped first so the index does not grow while
								// zipping. The dlog folder is then zipped into a timestamped file
								// in the working directory and cleared, and the counter is reset.
								if (pb2.Button("Dump and stop"))
								{
									foreach (var dobj in dobjs)
										dobj.Recording = false;

									string fn = $"dump_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
									var ret = MedullaUtilities.ZipRecordings(DObject.IndexLog("dlog"), fn);
									MedullaUtilities.ClearRecordings();
									recorded = 0;

									GUI.PromptAndWaitPanel(archivePb =>
									{
										archivePb.Panel.TopMost().InitSize(400).AutoSize().ShowTitle("Archive completed").Modal();
										archivePb.Label(ret);
										archivePb.DisplayFileLink(Path.GetFullPath(fn), "Show");
										archivePb.Separator();
										if (archivePb.Button("OK"))
											archivePb.Panel.Exit();
									});
								}

								pb2.CollapsingHeaderEnd();

								pb2.CollapsingHeaderStart("Playback");

								if (MedullaIO.log_writer)
								{
									pb2.Label("Warning: Enabling DLogDumpDisk will auto trim local recordings, if you just need to view data, suggest to turn off.");
								}
								// The filter is anchored to whole names and ignores case; for
								// example, "imu.*" matches "IMU_left" but not "left_imu".
								string filter = pb2.TextInput("Filter(RegEx)", ".*", ".*").input;
								// Both loads index a dlog folder and keep the records whose name matches the filter.
								void LoadRecordings(string dir)
								{
									try
									{
										// An invalid pattern only raises an alert and leaves the
										// loaded cache as it was. A successful load resets
										// playback to before the first record.
										var regEx = new Regex("^" + filter + "$", RegexOptions.IgnoreCase);
										lock (playLock)
										{
											cache = DObject.IndexLog(dir);
											cache = cache.Where(p => regEx.IsMatch(p.name)).ToArray();
											playid = autoPlayStartId = -1;
										}
									}
									catch (RegexParseException ex)
									{
										UITools.Alert("Invalid filter: " + ex.Message, "Alert");
									}
								}

								if (pb2.Button("Load Local Recordings"))
								{
									LoadRecordings("dlog");
								}

								if (pb2.Button("Load From other dir"))
								{
									if (UITools.FileBrowser("Select dlog folder", out var dir, Path.Combine(Directory.GetCurrentDirectory(), "dlog"), true))
									{
										LoadRecordings(dir);
									}
								}

								// Playback and archive controls appear only when at least one
								// record has been loaded.
								if (cache != null && cache.Length > 0)
								{
									pb2.SeparatorText($"Frames:{playid}/{cache.Length}");
									float fid = playid;
									// Dragging makes the chosen record the new origin, restarts
									// the clock, and sets restart_play so a replay batch that is
									// running stops early.
									if (pb2.DragFloat("Progress", ref fid, 1, 0, cache.Length - 1, true))
									{
										lock (playLock)
										{
											playid = (int)fid;
											autoPlayStartId = playid;
											stDt = DateTime.Now;
											restart_play = true;
										}
									}
									pb2.SeparatorText("Playback control");

									if (pb2.Toggle("Manual playback", ref manual))
									{
										// Turning manual playback off starts the playback thread
										// only if none exists. The thread runs while manual stays
										// off and the panel is open, and clears th when it ends.
										if (manual == false && th == null)
										{
											th = new Thread(() =>
											{
												while (manual == false && dobjects != null)
												{
													if (paused == true)
													{
														Thread.Sleep(100);
														continue;
													}
													restart_play = false;

													// Wall-clock time since stDt is matched against
													// record time since the origin. With the origin at
													// 10:00:00.000 and 2.5 s elapsed, every next record
													// earlier than 10:00:02.500 is reposted. An origin
													// of -1 is treated as index 0.
													var elapsed = DateTime.Now - stDt;
													int replayed = 0;
													lock (playLock)
													{
														while ((playid + 1 < cache.Length) && (cache[playid + 1].time - cache[Math.Max(autoPlayStartId, 0)].time < elapsed))
														{
															if (restart_play)
																break;

															cache[playid + 1].Repost(true);
															playid++;
															replayed++;
															if (replayed > 20)
															{
																Console.WriteLine("Replaying too many packets, thresholding...");
															}
														}
														// At the end of the records the clock restarts. With
														// Repeat on, playid returns to -1 and the origin to
														// 0, so replay starts again from the first record;
														// otherwise the loop idles at the last record.
														if (playid + 1 >= cache.Length)
														{
															stDt = DateTime.Now;
															if (repeat)
															{
																playid = -1;
																autoPlayStartId = 0;
															}
														}
													}
													Thread.Sleep(1);
												}
												th = null;
											});
											th.Start();
										}
									}

									if (!manual)
									{
										if (paused)
										{
											// Play makes the current position the origin; at
											// playid -1 that behaves as index 0 in the playback
											// thread.
											if (pb2.Button("\uf04b Play"))
											{
												paused = false;
												stDt = DateTime.Now;
												autoPlayStartId = playid;
												restart_play = true;
											}
										}
										if (!paused)
										{
											if (pb2.Button("\uf04c Pause"))
											{
												paused = true;
											}
										}
										pb2.SameLine(10);
										pb2.CheckBox("Repeat", ref repeat);
									}
									else
									{
										// In manual mode NEXT reposts the following record and
										// advances, THIS reposts the current one, and PREV reposts
										// the previous one and steps back. When there is no such
										// record, a button with no action is drawn instead.
										if (playid + 1 >= 0 && playid + 1 < cache.Length)
										{
											if (pb2.Button($"\uf051 NEXT:{cache[playid + 1].name}@{cache[playid + 1].time:HH:mm:ss.fff}"))
											{
												cache[playid + 1].Repost(true);
												playid++;
											}
										}
										else
										{
											pb2.Button("\uf051 NEXT \uf071");
										}

										if (playid >= 0 && playid < cache.Length)
										{
											if (pb2.Button($"\uf01e THIS:{cache[playid].name}@{cache[playid].time:HH:mm:ss.fff}"))
											{
												cache[playid].Repost(true);
											}
										}
										else
										{
											pb2.Button("\uf01e THIS \uf071");
										}

										if (playid - 1 >= 0)
										{
											if (pb2.Button($"\uf048 PREV:{cache[playid - 1].name}@{cache[playid - 1].time:HH:mm:ss.fff}"))
											{
												cache[playid - 1].Repost(true);
												playid--;
											}
										}
										else
										{
											pb2.Button("\uf048 PREV \uf071");
										}
									}

									pb2.SeparatorText("Archive recording");

									// Each zip needs a valid current record, so the part always
									// has at least one item and ArchivePath can read its first
									// time.
									if (pb2.Button("Zip >= THIS"))
									{
										if (cache != null && playid >= 0 && playid < cache.Length)
										{
											var part = cache.Skip(playid).ToArray();
											MedullaUtilities.ZipRecordings(part, ArchivePath(part));
										}
										else
										{
											UITools.Alert("No valid recording position selected.", "Alert");
										}
									}
									pb2.DragFloat("Frames range", ref frame_rng, 1, 1, 100, false);
									if (pb2.Button("Zip [THIS-Rng, THIS+Rng]"))
									{
										if (cache != null && playid >= 0 && playid < cache.Length)
										{
											// Example: with playid 10 and range 50, starti is 0
											// and endi is min(Length-1, 60). For 30 records endi
											// is 29, so all 30 records are taken.
											int starti = Math.Max(0, playid - (int)frame_rng), endi = Math.Min(cache.Length - 1, playid + (int)frame_rng);
											var part = cache.Skip(starti).Take(endi - starti + 1).ToArray();
											MedullaUtilities.ZipRecordings(part, ArchivePath(part));
										}
										else
										{
											UITools.Alert("No valid recording position selected.", "Alert");
										}
									}
									if (pb2.Button("Zip <= THIS"))
									{
										if (cache != null && playid >= 0 && playid < cache.Length)
										{
											// Takes from the first record through the current one,
											// inclusive.
											var part = cache.Take(playid + 1).ToArray();
											MedullaUtilities.ZipRecordings(part, ArchivePath(part));
										}
										else
										{
											UITools.Alert("No valid recording position selected.", "Alert");
										}
									}
								}

								pb2.CollapsingHeaderEnd();

								pb2.Panel.Repaint();

								if (pb2.Closing())
								{
									pb2.Panel.Exit();
									dobjects = null;
								}
							});
						}
						else
						{
							dobjects.BringToFront();
						}
					}

					// The archive is named after the first record's time and placed in ./dlog
					// under the working directory.
					static string ArchivePath(DObject.PostItem[] items)
					{
						var time = items.First().time;
						var fn = $"archive_st{time:yyyyMMdd_HHmmss}.zip";

						var fp = Path.Combine(Directory.GetCurrentDirectory(), "dlog", fn);
						return fp;
					}

					if (toolboxid == 5)
					{
						if (dLog == null)
						{
							dLog = GUI.DeclarePanel().ShowTitle("DLog").SetDefaultDocking(Panel.Docking.DockRight, true);

							// For types starting with "$" this returns the text after the first
							// ">", so "$dobject>text" gives "text". A type ending in ">", or one
							// without "$" or ">", is returned unchanged.
							static string TypeSuffix(string type)
							{
								if (string.IsNullOrEmpty(type))
									return type;

								// 捕获 ">" 后面 (且存在 ">" 时) 的所有内容
								if (type.StartsWith("$") && type.Contains(">"))
								{
									int eIdx = type.IndexOf(">") + 1;
									if (eIdx < type.Length)
										return type.Substring(eIdx);
								}

								return type;
							}

							dLog.Define(dLogPb =>
							{
								if (dLogPb.Closing())
								{
									dLogPb.Panel.Exit();
									dLog = null;
									return;
								}

								// A null result is treated as empty. Only items whose type suffix
								// is "text" are shown, so "$dobject>text" and a plain "text" both
								// appear.
								var (log, next) = DLog.ExtractItems(-1, true, 500);
								if (log == null)
									log = new List<DLog.LogItem>();

								var filtered = log.Where(ll => TypeSuffix(ll.type) == "text").ToList();

								dLogPb.Table("Text", ["Time", "Process", "Content"], filtered.Count, (row, i) =>
								{
									row.Label(filtered[i].time.ToString("HH:mm:ss.fff"));
									row.Label(filtered[i].process);
									row.Label(filtered[i].content);
								}, 0, true);

								dLogPb.Panel.Repaint();
							});
						}
						else
						{
							dLog.BringToFront();
						}
					}
				}

				// Selecting an object brings its detail panel to the front or builds a new one.
				if (objidx >= 0)
				{
					var objName = objectNames[objidx];
					var obj = Medulla.Core.MedullaScriptEngine.Objects[objName];

					// tryopenIO
					if (MedullaUI.panelDict.TryGetValue(obj, out var p))
					{
						p.BringToFront();
					}
					else
					{
						// The panel is stored in panelDict before it is defined, and it is placed
						// relative to the main panel.
						Panel newpanel = panelDict[obj] = GUI.DeclarePanel().ShowTitle(objName + " - Details").InitPosRelative(mainpanel, 0, 16, 0, 1, 0, 0).SetDefaultDocking(Panel.Docking.DockRight);
						// Actions are the public methods marked IOObjectUtility, invoked with no
						// arguments.
						var methods = obj.GetType().GetMethods().Where(info => Attribute.IsDefined(info, typeof(Medulla.Types.IOObjectUtility))).ToArray();
						var properties = obj.GetType().GetProperties();

						// The renderer is chosen by field type. An ICollection<> field shows up to
						// five items and then "..." once a fifth is reached, so {1,2,3,4,5,6}
						// gives "1,2,3,4,5...". DateTime shows clock time, and other values use
						// ToString or "/".
						MonitoredField ToMonitoredField(FieldInfo fi)
						{
							Func<string> func = null;
							// source keeps only fields marked IOObjectMonitor, so this attribute
							// supplies desc for every entry.
							var monitor = fi.GetCustomAttribute<Medulla.Types.IOObjectMonitor>();
							bool isCollection = fi.FieldType.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>));

							if (isCollection)
							{
								func = () =>
								{
									try
									{
										var val = fi?.GetValue(obj);
										if (val == null) return "";

										int lim = 0;

										if (val is System.Collections.IEnumerable enumerable)
										{
											var res = new List<string>();
											foreach (object item in enumerable)
											{
												res.Add(item?.ToString() ?? "null");
												if (lim++ > 3)
												{
													return string.Join(",", res) + "...";
												}
											}

											return string.Join(",", res);
										}

										return val.ToString();
									}
									catch
									{
										return "";
									}
								};
							}
							else if (fi.FieldType == typeof(System.DateTime))
							{
								// DateTime
								func = () => ((DateTime)(fi?.GetValue(obj))).ToString("HH:mm:ss.fff");
							}
							else
							{
								// Non collection object
								func = () => fi?.GetValue(obj)?.ToString() ?? "/";
							}
							return new MonitoredField
							{
								key = objName + "." + fi.Name,
								name = fi.Name,
								desc = monitor.desc,
								func = func,
								fval = () => fi.GetValue(obj),
								watch = fi.GetCustomAttribute<Medulla.Types.IOObjectWatch>(),
								isprimitive = fi.FieldType.IsPrimitive,
								iscollection = isCollection,
								update = () =>
								{
									// The prompt starts from the current text. Empty input removes
									// the force. Strings are used as typed, primitives go through
									// TypeDescriptor, and other types are read as JSON. A failed
									// conversion is logged and rethrown to the row's alert;
									// success registers a force for that value and returns the
									// text.
									if (UITools.Input("输入" + fi.Name + "需要设定的值，什么也不输入则不再设定该值", func(), out string value, fi.FieldType.Name, "Input Required"))
									{
										string key = objName + "." + fi.Name;
										object val;
										if (value == "")
										{
											forces.TryRemove(key, out _);
											return "";
										}
										if (fi.FieldType == typeof(string))
										{
											val = value;
										}
										else if (fi.FieldType.IsPrimitive)
										{
											try
											{
												val = TypeDescriptor.GetConverter(fi.FieldType).ConvertFromString(value);
											}
											catch (Exception)
											{
												Console.WriteLine($"Convert {objName}.{fi.Name} from {value} failed, expect {fi.FieldType.Name} type");
												throw;
											}
										}
										else
										{
											try
											{
												val = JsonConvert.DeserializeObject(value, fi.FieldType);
											}
											catch (Exception)
											{
												Console.WriteLine($"Deserializing using JSON for {objName}.{fi.Name} from {value} failed, expect {fi.FieldType.Name} type");
												throw;
											}
										}

										forces[key] = () => fi.SetValue(obj, val);

										return value;
									}
									else
									{
										return "";
									}
								}
							};
						}

						// Public fields are joined with public static fields that FlattenHierarchy
						// brings in from base types; Distinct drops any field listed twice.
						MonitoredField[] source = obj.GetType().GetFields()
							.Concat(obj.GetType().GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy))
							.Distinct()
							.Where(info => Attribute.IsDefined(info, typeof(Medulla.Types.IOObjectMonitor)))
							.Select(ToMonitoredField).ToArray();

						var buttonText = methods.Select(p => p.Name).ToArray();

						// The row delegates are built on the first frame and reused through ??=,
						// with showDesc read live from the captured variable.
						bool showDesc = false;
						Action<PanelBuilder.Row, int> fieldsRow = null;
						Action<PanelBuilder.Row, int> propertiesrow = null;
						newpanel.Define(objpb =>
						{
							// On close the object's UI is closed and its panelDict entry is
							// removed, so selecting it again builds a new panel.
							if (objpb.Closing())
							{
								obj.CloseUI();
								panelDict.Remove(obj);
								objpb.Panel.Exit();
								return;
							}
							// Actions

							if (objpb.ButtonGroup("Actions", buttonText, out int actionId))
							{
								try
								{
									// An exception from the invoked method is shown in an alert
									// instead of ending the panel.
									methods[actionId].Invoke(obj, null);
								}
								catch (Exception ex)
								{
									UITools.Alert("Error on invoking " + methods[actionId].Name + ", ex=" + ex.FormatEx());
								}
							}

							objpb.SeparatorText("Fields:");

							objpb.Toggle("Display As Description", ref showDesc);

							objpb.Table(objName + " IOObjectMonitor", [showDesc ? "Field Desc" : "Field Name", "Value", "Actions"], source.Length, fieldsRow ??= (row, i) =>
							{
								var monitored = source[i];

								if (!showDesc)
									row.Label(monitored.name, monitored.desc);
								else
									row.Label(monitored.desc, "");

								string val = monitored.func();

								string key = objName + "." + monitored.name;
								// A forced field shows its value followed by "(*text)", and the
								// force is also applied while the row is drawn.
								if (forces.TryGetValue(key, out var force))
								{
									row.Label((val ?? "/") + "(*" + monitored.force + ")", "");
									force();
								}
								else
								{
									row.Label(val ?? "/", "");
								}

								// The row turns red when the raw value differs from watchVal by
								// object.Equals, so a boxed int 1 and a double 1.0 count as
								// different.
								if (monitored.watch != null)
								{
									// do highlight

									if (!Equals(monitored.fval(), monitored.watch.watchVal))
									{
										row.SetColor(Color.Red);
									}
								}

								// For non-collections the first button toggles the field in the
								// shared watch list. The second calls update and keeps the
								// returned text in force.
								bool viewing = viewSources.ContainsKey(monitored.key);

								if (!monitored.iscollection)
								{
									int fieldAction = row.ButtonGroup([viewing ? "\uf070" : "\uf06e", "\uf040"], ["Add watch", "Force Set"]);
									if (fieldAction == 0)
									{
										if (!viewing)
											viewSources[monitored.key] = monitored;
										else
											viewSources.TryRemove(monitored.key, out _);
									}
									else if (fieldAction == 1)
									{
										try
										{
											monitored.force = monitored.update();
										}
										catch (Exception ex)
										{
											UITools.Alert("Error setting field " + monitored.name + ": " + ex.FormatEx());
										}
									}
								}
								else
								{
									// Collections instead open a table of every item, keyed by the
									// monitored entry so a repeat click reuses that window.
									if (row.ButtonGroup(["\uf0ce"], ["Show Table"]) == 0)
									{
										GUI.PromptOrBringToFront(pb =>
										{
											pb.Panel.ShowTitle("Values of " + key);
											var val = monitored.fval();

											if (val is System.Collections.IEnumerable enumerable)
											{
												var items = new List<string>();
												foreach (var item in enumerable)
												{
													items.Add(item?.ToString() ?? "null");
												}
												pb.Table("details", ["ID", "value"], items.Count, (r, c) =>
												{
													r.Label($"{c}");
													r.Label(items[c]);
												}, 0, false);
											}
											else
											{
												pb.Label("Not an array");
											}
											if (pb.Closing())
												pb.Panel.Exit();

											pb.Panel.Repaint();
										}, null, monitored);
									}
								}
							}, 10, true, "IOObjectMonitor");

							objpb.SeparatorText("Properties");

							// Property values are shown as JSON. Clicking one opens an editor:
							// strings are used as typed, primitives, decimal and DateTime go
							// through TypeDescriptor, and others are read as JSON. Errors are
							// alerted.
							objpb.Table("Properties(InitParams)", ["Property Name", "Value"], properties.Length, propertiesrow ??= (row, i) =>
							{
								row.Label(properties[i].Name);
								
								string str = JsonConvert.SerializeObject(properties[i].GetValue(obj)) ?? "/";
								if (str == null) str = "";

								if (row.Label(str))
								{
									// do single edit
									if (UITools.Input("Enter value for " + properties[i].Name, str, out var input, properties[i].PropertyType.Name, "Input Required"))
									{
										try
										{
											object val = null;
											var type = properties[i].PropertyType;
											if (type == typeof(string))
												val = input;
											else if (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime))
												val = TypeDescriptor.GetConverter(type).ConvertFromString(input);
											else
												val = JsonConvert.DeserializeObject(input, type);

											properties[i].SetValue(obj, val);

										}
										catch (Exception ex)
										{
											UITools.Alert("Error setting property " + properties[i].Name + ": " + ex.FormatEx());
										}
									}
								}
							}, 10, true);

							objpb.Label("End of IOObject");
							objpb.Panel.Repaint();
						});

						// The object opens its own UI only after its detail panel is defined, on
						// the main panel's terminal.
						obj.OpenUI(mainpanel.Terminal);
					}
				}
			};
		}
	}
}
