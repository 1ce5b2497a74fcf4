/*
 * Runs the overlay in one of several modes chosen by command-line flags: self-test, scheduled-task
 * setup, the main app window, a tone demo, replay of a recorded traffic log (to a text log, a PNG
 * snapshot, or a live timed replay), or live capture. Live capture and the replay thread both push
 * UDP payloads into the single shared Decoder under Program.Lock, and Program.Now gives every
 * caller one clock, either real time or replay time. Settings persists an ini file that the rest
 * of the code reads through string keys. Tones synthesises WAV alerts in memory, and Elevation
 * drives schtasks.exe to start the overlay elevated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
	public static bool Replaying;

	/// <summary>
	/// In replay mode this is log time: the first replayed timestamp plus stopwatch seconds scaled
	/// by speed, so a speed of 0 freezes the clock. Otherwise it is Unix time in seconds.
	/// </summary>
	public static double Now {
		get {
			if (!double.IsNaN(replayStart))
				return replayStart + sw.Elapsed.TotalSeconds * speed;
			return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
		}
	}

	[STAThread]
	private static int Main(string[] args) {
		Application.EnableVisualStyles();
		Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		Application.ThreadException += (sender, ev) => LogError(ev.Exception);
		AppDomain.CurrentDomain.UnhandledException += (sender, ev) => LogError(ev.ExceptionObject);

		Settings settings = new Settings();
		// One-time settings migration. Every per-name "debuffs.watch.X" or "ready.X" list gets the
		// base list merged in front of it, without duplicates. For example ready="A;B" and
		// ready.X="B;C" gives ready.X="A;B;C". Keys() returns a copy, so the writes inside the
		// loop don't disturb the enumeration.
		if (settings["lists"] != "2") {
			foreach (string key in settings.Keys()) {
				foreach (string kind in new[] { "debuffs.watch", "ready" }) {
					if (key.StartsWith(kind + ".") && key != "ready.hide")
						settings[key] = string.Join(";", settings.List(kind).Concat(settings.List(key)).Distinct());
				}
			}
			settings["lists"] = "2";
		}

		// "21000-21999" gives 21000 to 21999. A single number like "21000" sets both bounds to it,
		// because the last element is the first.
		string[] ports = settings["ports"].Split('-');
		Dec.PortLo = int.Parse(ports[0]);
		Dec.PortHi = int.Parse(ports[ports.Length - 1]);

		if (args.Contains("--selftest"))
			return Decoder.SelfTest() ? 0 : 1;

		int setTask = Array.IndexOf(args, "--set-task");
		if (setTask >= 0)
			return Elevation.Set(args[setTask + 1] == "on") ? 0 : 1;

		// Without --overlay or --replay the process runs the main app window. It exits quietly
		// when AppLink.Claim returns false.
		if (!args.Contains("--overlay") && Array.IndexOf(args, "--replay") < 0) {
			if (!AppLink.Claim(args.Contains("--history") ? "history" : ""))
				return 0;
			Updater.Cleanup();
			Updater.Check();
			Application.Run(new AppWindow(settings));
			return 0;
		}

		Updater.RestartArgs = "--overlay";
		if (args.Contains("--tones")) {
			Tones.Demo();
			return 0;
		}

		// A replay log line has seven tab-separated fields: timestamp in field 1, source address
		// and port, destination address and port, and colon-separated hex payload in field 6.
		// Lines with an empty payload are dropped.
		int replay = Array.IndexOf(args, "--replay");
		if (replay >= 0) {
			IEnumerable<string[]> records = File.ReadLines(args[replay + 1])
				.Select(line => line.Split('\t'))
				.Where(fields => fields.Length == 7 && fields[6].Length > 0);

			int logArg = Array.IndexOf(args, "--log");
			if (logArg >= 0) {
				using (StreamWriter log = new StreamWriter(args[logArg + 1])) {
					Dec.Log = (time, text) => log.WriteLine(string.Format("{0:F2} {1}", time, text));
					Dec.OnlyMine = args.Contains("--only-mine");
					int lateArg = Array.IndexOf(args, "--late");
					// --late N skips records in the first N seconds after the first timestamp, so
					// decoding starts partway into the capture.
					double late = lateArg >= 0 ? double.Parse(args[lateArg + 1], CultureInfo.InvariantCulture) : 0d;
					double first = double.NaN;
					foreach (string[] fields in records) {
						double time = double.Parse(fields[1], CultureInfo.InvariantCulture);
						if (double.IsNaN(first))
							first = time;
						if (time >= first + late)
							Feed(fields, time);
					}
					Dec.Flush();
					foreach (KeyValuePair<string, Toon> toon in Dec.Toons) {
						log.WriteLine(string.Format("toon {0}: me={1} name={2} level={3} skills={4} hits={5} buffs seen=",
								toon.Key, toon.Value.Me, toon.Value.Name, toon.Value.Level, toon.Value.Known.Count, toon.Value.Hits.Count)
							+ string.Join(",", toon.Value.SeenBuffs.Select(Data.Status))
							+ " long cooldowns=" + string.Join(",", toon.Value.LongSkills.Select(Data.Skill))
							+ " last DoT totals=" + string.Join(", ", toon.Value.Dots.Values.Select(dot => string.Format("{0} {1} x{2}", dot.Name, dot.Total, dot.Ticks))));
					}
					log.WriteLine(string.Format("packets={0} messages={1} errors={2}", Dec.Packets, Dec.Messages, Dec.Errors));
				}
				return 0;
			}

			// PNG mode feeds every record up to first+offset, then pins the clock there with speed
			// 0 so the snapshot shows timers as of that moment.
			int png = Array.IndexOf(args, "--png");
			if (png >= 0) {
				double offset = double.Parse(args[png + 2], CultureInfo.InvariantCulture);
				double first = double.NaN;
				foreach (string[] fields in records) {
					double time = double.Parse(fields[1], CultureInfo.InvariantCulture);
					if (double.IsNaN(first))
						first = time;
					if (time > first + offset)
						break;
					Feed(fields, time);
				}
				replayStart = first + offset;
				speed = 0d;
				if (args.Contains("--flush"))
					Dec.Flush();
				if (args.Contains("--history"))
					HistoryFile.Load(Dec.History, 50);
				using (Overlay overlay = new Overlay(settings)) {
					int pin = Array.IndexOf(args, "--pin");
					if (pin >= 0)
						overlay.Pin(Dec.History.LastOrDefault(h => h.Name == args[pin + 1]));
					overlay.Snapshot(args[png + 1]);
				}
				return 0;
			}

			int speedArg = Array.IndexOf(args, "--speed");
			if (speedArg >= 0)
				speed = double.Parse(args[speedArg + 1], CultureInfo.InvariantCulture);
			// Live replay: --from N feeds the first N seconds at once to build state. It then
			// keeps only the later records for the timed thread.
			List<string[]> list = records.ToList();
			replayStart = double.Parse(list[0][1], CultureInfo.InvariantCulture);
			int from = Array.IndexOf(args, "--from");
			if (from >= 0) {
				replayStart += double.Parse(args[from + 1], CultureInfo.InvariantCulture);
				foreach (string[] fields in list.TakeWhile(f => double.Parse(f[1], CultureInfo.InvariantCulture) < replayStart))
					Feed(fields, double.Parse(fields[1], CultureInfo.InvariantCulture));
				list = list.SkipWhile(f => double.Parse(f[1], CultureInfo.InvariantCulture) < replayStart).ToList();
			}
			Replaying = true;
			// The stopwatch restarts here so that elapsed replay time starts at zero when the
			// replay thread starts.
			sw.Restart();
			new Thread(() => {
				foreach (string[] fields in list) {
					double time = double.Parse(fields[1], CultureInfo.InvariantCulture);
					// Polls every 5 ms until the replay clock reaches the record's timestamp,
					// which spaces out Feed calls as in the original capture, scaled by --speed.
					while (Now < time)
						Thread.Sleep(5);
					// Takes the same lock Capture.Loop holds around Decoder.Feed, so replay and
					// overlay code don't use the decoder at once.
					lock (Lock) {
						Feed(fields, time);
					}
				}
			}) { IsBackground = true }.Start();
		} else {
			// Raw-socket capture needs admin rights. The code first tries the elevated scheduled
			// task and then a runas relaunch, and this process exits either way.
			if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
				if (Elevation.Enabled() && Elevation.RunTask())
					return 0;
				try {
					Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--overlay") { Verb = "runas", UseShellExecute = true });
				} catch (System.ComponentModel.Win32Exception) {
					MessageBox.Show("The Codex Overlay needs admin rights to read game traffic.", "The Codex Overlay");
				}
				return 1;
			}
			// Ends other overlay processes under either executable name. It spares this process
			// and any whose window title contains "The Codex Overlay", which keeps the app window
			// instance alive.
			foreach (Process other in Process.GetProcessesByName("CodexOverlay").Concat(Process.GetProcessesByName("CHOverlay"))
				.Where(p => p.Id != Process.GetCurrentProcess().Id && !p.MainWindowTitle.Contains("The Codex Overlay"))) {
				try {
					other.Kill();
					other.WaitForExit(2000);
				} catch (Exception) {
				}
			}
			Updater.Cleanup();
			Updater.Check();
			Elevation.Upgrade();
			AppLink.Started();
			// Capture.Start returns the number of sockets opened. Zero means no adapter could be
			// listened on.
			if (Capture.Start() == 0) {
				MessageBox.Show("Couldn't listen on any network adapter.", "The Codex Overlay");
				return 1;
			}
		}

		// Each fight summary goes to fights.txt as a timestamped title, indented lines and a blank
		// separator, with IO failures ignored. It then goes to the history file.
		Dec.OnSummary = summary => {
			try {
				File.AppendAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fights.txt"),
					new[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + summary.Title }
						.Concat(summary.Lines.Select(line => "    " + line))
						.Concat(new[] { "" }));
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
			HistoryFile.Append(summary);
		};
		HistoryFile.Load(Dec.History, 50);
		Dec.MinFight = settings.Num("minfight");
		Application.Run(new Overlay(settings));
		return 0;
	}

	/// <summary>
	/// Parses the ports from fields 3 and 5 and the payload from field 6 with its colons removed.
	/// The timestamp comes in already parsed.
	/// </summary>
	private static void Feed(string[] fields, double time) {
		Dec.Feed(time, fields[2], int.Parse(fields[3]), fields[4], int.Parse(fields[5]), Hex(fields[6].Replace(":", "")));
	}

	/// <summary>
	/// Two hex digits per byte, so "0aff" gives {0x0A, 0xFF}. An odd trailing digit is dropped by
	/// the integer division.
	/// </summary>
	private static byte[] Hex(string text) {
		byte[] bytes = new byte[text.Length / 2];
		for (int i = 0; i < bytes.Length; i++)
			bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
		return bytes;
	}

	public static readonly object Lock = new object();
	public static readonly Decoder Dec = new Decoder();
	private static readonly Stopwatch sw = Stopwatch.StartNew();
	private static double replayStart = double.NaN;
	private static double speed = 1d;

	/// <summary>
	/// Catches everything, so a failed write can't raise a second exception from inside an
	/// exception handler.
	/// </summary>
	internal static void LogError(object error) {
		try {
			File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "errors.txt"),
				string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}", DateTime.Now, error) + Environment.NewLine + Environment.NewLine);
		} catch {
		}
	}
}

internal static class Fonts {
	/// <summary>
	/// Loads both embedded TTF files into one private collection and returns its first family. The
	/// bytes are copied into unmanaged memory because AddMemoryFont takes a pointer.
	/// </summary>
	private static FontFamily Load() {
		foreach (string name in new[] { "Brawler-Regular.ttf", "Brawler-Bold.ttf" }) {
			using (Stream stream = typeof(Data).Assembly.GetManifestResourceStream(name)) {
				byte[] data = new byte[stream.Length];
				stream.Read(data, 0, data.Length);
				IntPtr memory = Marshal.AllocCoTaskMem(data.Length);
				Marshal.Copy(data, 0, memory, data.Length);
				fonts.AddMemoryFont(memory, data.Length);
			}
		}
		return fonts.Families[0];
	}

	/// <summary>
	/// Must stay declared above Brawler: static initializers run in textual order, and Load uses
	/// this collection.
	/// </summary>
	private static readonly PrivateFontCollection fonts = new PrivateFontCollection();
	public static readonly FontFamily Brawler = Load();
}

internal static class Tones {
	private static SoundPlayer player;

	/// <summary>
	/// Volume is clamped to 0..1 and rounded to tenths, so 0.63 plays at 0.6. This keeps the cache
	/// to at most 11 waves per tone.
	/// </summary>
	public static void Play(Tone tone, float volume) {
		int level = (int)Math.Round(Math.Max(0f, Math.Min(1f, volume)) * 10f);
		byte[] wave;
		if (!cache.TryGetValue((tone, level), out wave))
			cache[(tone, level)] = wave = Make(tone, level / 10f);
		try {
			// Stops the previous alert before starting the new one, so alerts cut each other off
			// rather than overlap.
			player?.Stop();
			player = new SoundPlayer(new MemoryStream(wave));
			player.Play();
		} catch (Exception) {
		}
	}

	/// <summary>
	/// Each pair is (start offset in seconds, frequency in Hz). Each note sounds from its start to
	/// the end of the shared buffer.
	/// </summary>
	private static (double, double)[] Notes(Tone tone) {
		switch (tone) {
		case Tone.Expiring:
			return new[] { (0d, 1046.5), (0.14, 784d) };
		case Tone.Alert:
			return new[] { (0d, 659.3), (0.16, 523.3), (0.32, 659.3) };
		default:
			return new[] { (0d, 784d), (0.1, 1174.7) };
		}
	}

	/// <summary>
	/// Builds a 0.9 s, 44.1 kHz, 16-bit mono PCM WAV file in memory.
	/// </summary>
	private static byte[] Make(Tone tone, float volume) {
		double duration = 0.9;
		short[] samples = new short[(int)(44100d * duration)];
		foreach ((double start, double frequency) in Notes(tone)) {
			for (int i = (int)(start * 44100d); i < samples.Length; i++) {
				double t = (i - start * 44100d) / 44100d;
				// 4 ms linear attack, then exponential decay. A second partial at 2.01 times the
				// frequency fades faster than the main one.
				double envelope = Math.Min(1d, t / 0.004) * Math.Exp(-t * 6.5);
				double wave = Math.Sin(2 * Math.PI * frequency * t) + 0.35 * Math.Sin(2 * Math.PI * frequency * 2.01 * t) * Math.Exp(-t * 9d);
				// Notes are summed into the sample and clamped to ±32000, so overlapping notes
				// clip instead of wrapping around the short range.
				samples[i] = (short)Math.Max(-32000d, Math.Min(32000d, samples[i] + wave * envelope * 9000d * volume));
			}
		}
		using (MemoryStream stream = new MemoryStream())
		using (BinaryWriter writer = new BinaryWriter(stream)) {
			writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
			// RIFF size is 36 header bytes after this field plus 2 bytes per sample. Byte rate is
			// 88200 and block align is 2, matching mono 16-bit at 44100 Hz.
			writer.Write(36 + samples.Length * 2);
			writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
			writer.Write(16);
			writer.Write((short)1);
			writer.Write((short)1);
			writer.Write(44100);
			writer.Write(88200);
			writer.Write((short)2);
			writer.Write((short)16);
			writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
			writer.Write(samples.Length * 2);
			foreach (short sample in samples)
				writer.Write(sample);
			return stream.ToArray();
		}
	}

	public static void Demo() {
		foreach (Tone tone in Enum.GetValues(typeof(Tone))) {
			Play(tone, 0.6f);
			Thread.Sleep(1100);
		}
	}

	private static readonly Dictionary<(Tone, int), byte[]> cache = new Dictionary<(Tone, int), byte[]>();
}

internal static class Elevation {
	private const string Task = "The Codex Overlay";

	/// <summary>
	/// Runs schtasks hidden, reads its standard output and waits up to 10 s. It returns (exit code,
	/// output), or (-1, "") if the process can't be started.
	/// </summary>
	private static (int, string) Schtasks(string args) {
		try {
			Process process = Process.Start(new ProcessStartInfo("schtasks.exe", args) {
				UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
			});
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit(10000);
			return (process.ExitCode, output);
		} catch (Exception) {
			return (-1, "");
		}
	}

	/// <summary>
	/// True only when the task exists and its command, without surrounding quotes, is this
	/// executable's path (case-insensitive).
	/// </summary>
	public static bool Enabled() {
		(int code, string output) = Schtasks("/query /tn \"" + Task + "\" /xml");
		if (code != 0)
			return false;
		System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(output, "<Command>(.*?)</Command>");
		return match.Success && string.Equals(match.Groups[1].Value.Trim('"'), Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);
	}

	public static bool StartsOverlay() {
		return Schtasks("/query /tn \"" + Task + "\" /xml").Item2.Contains("--overlay");
	}

	/// <summary>
	/// Recreates a task that points at this executable but lacks --overlay, so the elevated launch
	/// opens the overlay.
	/// </summary>
	public static void Upgrade() {
		if (Enabled() && !StartsOverlay())
			SetTask(true);
	}

	public static bool RunTask() {
		return Schtasks("/run /tn \"" + Task + "\"").Item1 == 0;
	}

	/// <summary>
	/// Also deletes any task named "CH Overlay", ignoring the result, before the task is created or
	/// removed.
	/// </summary>
	public static bool Set(bool on) {
		Schtasks("/delete /tn \"CH Overlay\" /f");
		return SetTask(on);
	}

	private static bool SetTask(bool on) {
		if (!on)
			return Schtasks("/delete /tn \"" + Task + "\" /f").Item1 == 0;
		// A one-time trigger task with highest run level and /f to overwrite. It runs through
		// RunTask's /run, and its command is the quoted executable path plus --overlay.
		return Schtasks("/create /tn \"" + Task + "\" /tr \"\\\"" + Application.ExecutablePath + "\\\" --overlay\" /sc once /st 00:00 /rl highest /f").Item1 == 0;
	}
}

internal static class Capture {
	/// <summary>
	/// Opens a raw IP socket on each IPv4 address of every up, non-loopback adapter, with
	/// receive-all enabled. Each socket gets its own background thread.
	/// </summary>
	public static int Start() {
		int count = 0;
		foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
			if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				continue;
			foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses) {
				if (address.Address.AddressFamily != AddressFamily.InterNetwork)
					continue;
				Socket socket = null;
				try {
					socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
					socket.Bind(new IPEndPoint(address.Address, 0));
					socket.IOControl(IOControlCode.ReceiveAll, BitConverter.GetBytes(1), new byte[4]);
					new Thread(() => Loop(socket)) { IsBackground = true }.Start();
					count++;
				} catch (SocketException) {
					socket?.Close();
				}
			}
		}
		return count;
	}

	private static void Loop(Socket socket) {
		byte[] buffer = new byte[65536];
		while (true) {
			int length;
			try {
				length = socket.Receive(buffer);
			} catch (SocketException) {
				continue;
			}
			// Needs at least a 20-byte IP header plus an 8-byte UDP header, IPv4 and protocol 17
			// (UDP).
			if (length < 28 || buffer[0] >> 4 != 4 || buffer[9] != 17)
				continue;
			// Skips fragments: a nonzero fragment offset or a set more-fragments flag means the
			// UDP header or payload is incomplete.
			if ((buffer[6] & 31 | buffer[7]) != 0 || (buffer[6] & 32) != 0)
				continue;
			int header = (buffer[0] & 15) * 4;
			int srcPort = buffer[header] << 8 | buffer[header + 1];
			int dstPort = buffer[header + 2] << 8 | buffer[header + 3];
			// Payload length is the UDP length minus its 8-byte header, capped by what was
			// actually received. For example, a 20-byte header, UDP length 108 and 128 bytes
			// received give min(100, 100) = 100.
			int size = Math.Min((buffer[header + 4] << 8 | buffer[header + 5]) - 8, length - header - 8);
			if (size <= 0)
				continue;
			Decoder decoder = Program.Dec;
			// Keeps a packet if either its source or destination port is in the configured range.
			if ((srcPort < decoder.PortLo || srcPort > decoder.PortHi) && (dstPort < decoder.PortLo || dstPort > decoder.PortHi))
				continue;
			byte[] payload = new byte[size];
			Array.Copy(buffer, header + 8, payload, 0, size);
			string src = string.Format("{0}.{1}.{2}.{3}", buffer[12], buffer[13], buffer[14], buffer[15]);
			string dst = string.Format("{0}.{1}.{2}.{3}", buffer[16], buffer[17], buffer[18], buffer[19]);
			lock (Program.Lock) {
				decoder.Feed(Program.Now, src, srcPort, dst, dstPort, payload);
			}
		}
	}
}

internal class Settings {
	/// <summary>
	/// The file's last write time at the last load or save. ReloadIfChanged compares against it, so
	/// the overlay's own saves don't cause a reload.
	/// </summary>
	private DateTime written;
	private readonly string path = Path;
	/// <summary>
	/// Built-in defaults. Load only overwrites keys found in the file, so keys missing from the
	/// file keep these values.
	/// </summary>
	private readonly Dictionary<string, string> values = new Dictionary<string, string> {
		["sound"] = "1",
		["volume"] = "0.6",
		["theme"] = "celtic",
		["names"] = "1",
		["scale"] = "1.21",
		["iconscale"] = "1.51",
		["buffs"] = "Steady Aim;Sharpen Weapons;Fire Attunement|Ice Attunement;Protective Stance;Defensive Formation;Poison Weapon",
		["ready"] = "",
		["windows"] = "dnplayer;HD-Player;MuMuPlayer;MuMuNxDevice;Nox;MEmu;Celtic Heroes;CelticHeroes",
		["ports"] = "21000-21999",
		["panel.buffs"] = "0.217,0.110",
		["panel.target"] = "0.625,0.762",
		["panel.ready"] = "0.813,0.608",
		["panel.damage"] = "0.581,0.422",
		["panel.summary"] = "0.003,0.034",
		["panel.dps"] = "0.677,0.051",
		["panel.mobinfo"] = "0.332,0.339",
		["panel.hpbar"] = "0.353,0.852",
		["hpbar.size"] = "0.295,0.147",
		["panel.buffs.width"] = "0.072",
		["panel.dps.width"] = "0.082",
		["panel.damage.scale"] = "1.21",
		["panel.damage.iconscale"] = "0.87",
		["minfight"] = "0",
		["summary.seconds"] = "10",
		["panel.menu"] = "0.240,0.000"
	};

	public Settings() {
		// Renames a CHOverlay.ini beside the executable to the current name when no current file
		// exists yet.
		string old = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CHOverlay.ini");
		if (!File.Exists(path) && File.Exists(old)) {
			try {
				File.Move(old, path);
			} catch (IOException) {
			}
		}
		Load();
	}

	public void ReloadIfChanged() {
		try {
			if (File.Exists(path) && File.GetLastWriteTimeUtc(path) != written)
				Load();
		} catch (IOException) {
		}
	}

	public void Load() {
		// A missing file is created from the current values instead of being read.
		if (!File.Exists(path)) {
			Save();
			return;
		}
		written = File.GetLastWriteTimeUtc(path);
		foreach (string line in File.ReadAllLines(path)) {
			int eq = line.IndexOf('=');
			// Lines need an '=' after at least one character, and lines starting with '#' are
			// comments. Key and value are trimmed.
			if (eq > 0 && !line.StartsWith("#"))
				values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
		}
	}

	public void Save() {
		List<string> lines = new List<string> {
			"# The Codex Overlay settings. Edit and save; the overlay picks up the changes by itself.",
			"# buffs: own buffs to watch. 'A|B' = either one counts (only one can be up).",
			"# ready: extra skills to show a READY light for (skills with 30s+ cooldowns show up by themselves)."
		};
		lines.AddRange(values.Select(kv => kv.Key + "=" + kv.Value));
		try {
			// Writes a temp file first and then replaces or moves it into place, so a failed write
			// leaves the existing file intact.
			string temp = path + ".tmp";
			File.WriteAllLines(temp, lines);
			if (File.Exists(path))
				File.Replace(temp, path, null);
			else
				File.Move(temp, path);
			written = File.GetLastWriteTimeUtc(path);
		} catch (IOException) {
		} catch (UnauthorizedAccessException) {
		}
	}

	public string this[string key] {
		get {
			string value;
			// A missing key reads as "", and List turns that into an empty list.
			return values.TryGetValue(key, out value) ? value : "";
		}
		// Every assignment writes the whole file at once.
		set {
			values[key] = value;
			Save();
		}
	}

	public bool Has(string key) {
		return values.ContainsKey(key);
	}

	public void Remove(string key) {
		if (values.Remove(key))
			Save();
	}

	public List<string> Keys() {
		return values.Keys.ToList();
	}

	/// <summary>
	/// Returns "kind.name" only when that per-name key exists. Otherwise, or for a null name, it
	/// returns the shared "kind" list.
	/// </summary>
	public string ListKey(string kind, string name) {
		if (name == null || !Has(kind + "." + name))
			return kind;
		return kind + "." + name;
	}

	public List<string> List(string key) {
		return this[key].Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
	}

	public float Num(string key) {
		return float.Parse(this[key], CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Panel positions are stored as "x,y" fractions in invariant culture, such as "0.217,0.110".
	/// SetPos writes them back with three decimals.
	/// </summary>
	public PointF Pos(string panel) {
		string[] parts = this["panel." + panel].Split(',');
		return new PointF(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
	}

	public void SetPos(string panel, PointF p) {
		this["panel." + panel] = p.X.ToString("0.000", CultureInfo.InvariantCulture) + "," + p.Y.ToString("0.000", CultureInfo.InvariantCulture);
	}

	public static readonly string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CodexOverlay.ini");
}
