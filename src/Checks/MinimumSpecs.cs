using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace Dornenor.Checks {
	/// <summary>
	/// Compares this machine with what the game needs, for the start-up log, and rates its graphics
	/// card for the first choice of graphics settings.
	/// </summary>
	public static class MinimumSpecs {
		private const int MinimumCores = 2;
		private const long MinimumMemory = 4L * 1024 * 1024 * 1024;

		/// <summary>
		/// Adds one entry per check and sums them up in results.
		/// </summary>
		public static void Check(List<Entry> entries, out string results) {
			entries.Add(new Entry("Operating system", Environment.OSVersion.ToString(), "", true));
			entries.Add(new Entry("64-bit process", Environment.Is64BitProcess.ToString(), "", true));
			entries.Add(new Entry("Runtime", Type.GetType("Mono.Runtime") != null ? "Mono" : ".NET Framework " + Environment.Version, "", true));
			entries.Add(new Entry("Processor cores", Environment.ProcessorCount.ToString(), MinimumCores.ToString(), Environment.ProcessorCount >= MinimumCores));
			var memory = TotalMemory();
			if (memory > 0) entries.Add(new Entry("Memory", (memory >> 20) + " MB", (MinimumMemory >> 20) + " MB", memory >= MinimumMemory));
			string kind;
			long vram;
			var level = GetRoughSystemLevel(out kind, out vram);
			entries.Add(new Entry("Graphics", kind + (vram > 0 ? ", " + (vram >> 20) + " MB" : ""), "", true));

			var failed = entries.Count(e => !e.Passed);
			results = failed == 0
				? "System meets the minimum specifications (graphics level " + level + ")."
				: "System is below the minimum specifications in " + failed + " of " + entries.Count + " checks (graphics level " + level + ").";
		}

		/// <summary>
		/// 0 (weakest) to 3 from the graphics card's memory, one lower for an integrated card.
		/// Without a card description it answers 1, a low but playable level.
		/// </summary>
		public static int GetRoughSystemLevel(out string kind, out long vram) {
			kind = "unknown";
			vram = 0;
			if (!TryDescribeGraphics(out kind, out vram) || vram <= 0) return 1;
			int level;
			if (vram < 768L << 20) level = 0;
			else if (vram < 1536L << 20) level = 1;
			else if (vram < 3072L << 20) level = 2;
			else level = 3;
			if (kind.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 && level > 0) level--;
			return level;
		}

		private static bool TryDescribeGraphics(out string kind, out long vram) {
			kind = "unknown";
			vram = 0;
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
			try {
				using (var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController")) {
					foreach (var card in searcher.Get()) {
						var ram = Convert.ToInt64(card["AdapterRAM"] ?? 0L);
						if (ram > vram) {
							vram = ram;
							kind = Convert.ToString(card["Name"]);
						}
					}
				}
				return vram > 0;
			} catch (Exception) {
				return false;
			}
		}

		private static long TotalMemory() {
			try {
				if (File.Exists("/proc/meminfo")) {
					var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:", StringComparison.Ordinal));
					if (line != null) return long.Parse(line.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
				}
				if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
					using (var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem")) {
						foreach (var system in searcher.Get()) return Convert.ToInt64(system["TotalPhysicalMemory"]);
					}
				}
			} catch (Exception) {
			}
			return 0;
		}
	}
}
