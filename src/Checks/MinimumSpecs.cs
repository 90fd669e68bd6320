using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Plukit.Base;

namespace Dornenor.Checks {
	/// <summary>
	/// Reads the machine at start-up: the check against the minimum specification goes to the
	/// log, and the rough level of the graphics card picks the first graphics preset. Windows is
	/// asked through WMI and the memory status call; elsewhere /proc and /sys are read. A value
	/// that cannot be read is reported as unknown.
	/// </summary>
	public static class MinimumSpecs {
		private const long MinimumMemory = 4L * 1024 * 1024 * 1024;
		private const int MinimumCores = 2;
		private const long MinimumVideoMemory = 1L * 1024 * 1024 * 1024;

		/// <summary>
		/// Adds one entry per requirement and sums them up in results.
		/// </summary>
		public static void Check(List<Entry> entries, out string results) {
			entries.Add(new Entry("64-bit operating system", Environment.Is64BitOperatingSystem ? "yes" : "no", "yes", Environment.Is64BitOperatingSystem));

			var cores = Environment.ProcessorCount;
			entries.Add(new Entry("Processor cores", cores.ToString(), MinimumCores.ToString(), cores >= MinimumCores));

			var memory = TotalMemory();
			entries.Add(new Entry("Memory", memory > 0 ? memory.StrFormatByteSize() : "unknown", MinimumMemory.StrFormatByteSize(), memory <= 0 || memory >= MinimumMemory));

			string kind;
			long vram;
			ReadGraphicsCard(out kind, out vram);
			entries.Add(new Entry("Graphics memory (" + kind + ")", vram > 0 ? vram.StrFormatByteSize() : "unknown", MinimumVideoMemory.StrFormatByteSize(), vram <= 0 || vram >= MinimumVideoMemory));

			var failed = 0;
			foreach (var entry in entries) {
				if (!entry.Passed) {
					failed++;
				}
			}
			results = failed == 0
				? "Minimum specification check: all " + entries.Count + " requirements met"
				: "Minimum specification check: " + failed + " of " + entries.Count + " requirements not met, the game may run poorly";
		}

		/// <summary>
		/// 0 for a card below the minimum, 1 for shared-memory (integrated) cards and small ones,
		/// 2 for mid-range, 3 for cards with 4 GB or more. A card that cannot be read counts as 1.
		/// </summary>
		public static int GetRoughSystemLevel(out string kind, out long vram) {
			ReadGraphicsCard(out kind, out vram);
			if (vram <= 0) {
				return 1;
			}
			int level;
			if (vram < MinimumVideoMemory) level = 0;
			else if (vram < 2L * 1024 * 1024 * 1024) level = 1;
			else if (vram < 4L * 1024 * 1024 * 1024) level = 2;
			else level = 3;
			// Integrated chips report shared memory as their own; they are kept low.
			if (kind == "intel" && level > 1) level = 1;
			return level;
		}

		/// <summary>
		/// kind is the vendor in lower case ("nvidia", "amd", "intel", or "unknown"); vram is 0
		/// when unknown. Of several cards the one with the most memory counts.
		/// </summary>
		private static void ReadGraphicsCard(out string kind, out long vram) {
			kind = "unknown";
			vram = 0;
			try {
				if (IsWindows()) {
					using (var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController")) {
						foreach (var card in searcher.Get()) {
							var ram = Convert.ToInt64(card["AdapterRAM"] ?? 0L);
							if (ram >= vram) {
								vram = ram;
								kind = Vendor(Convert.ToString(card["Name"]));
							}
						}
					}
				} else if (Directory.Exists("/sys/class/drm")) {
					foreach (var card in Directory.GetDirectories("/sys/class/drm", "card*")) {
						var device = Path.Combine(card, "device");
						var vendorFile = Path.Combine(device, "vendor");
						if (!File.Exists(vendorFile)) {
							continue;
						}
						var ramFile = Path.Combine(device, "mem_info_vram_total");
						long ram = 0;
						if (File.Exists(ramFile)) {
							long.TryParse(File.ReadAllText(ramFile).Trim(), out ram);
						}
						if (ram >= vram) {
							vram = ram;
							kind = VendorFromPciId(File.ReadAllText(vendorFile).Trim());
						}
					}
				}
			} catch (Exception e) {
				Logger.LogUnimportantException("reading the graphics card", e);
			}
		}

		private static string Vendor(string name) {
			if (name == null) return "unknown";
			name = name.ToLowerInvariant();
			if (name.Contains("nvidia") || name.Contains("geforce") || name.Contains("quadro")) return "nvidia";
			if (name.Contains("amd") || name.Contains("radeon") || name.Contains("ati ")) return "amd";
			if (name.Contains("intel")) return "intel";
			return "unknown";
		}

		private static string VendorFromPciId(string id) {
			switch (id.ToLowerInvariant()) {
				case "0x10de": return "nvidia";
				case "0x1002": return "amd";
				case "0x8086": return "intel";
				default: return "unknown";
			}
		}

		/// <summary>
		/// Physical memory in bytes, 0 when unknown.
		/// </summary>
		private static long TotalMemory() {
			try {
				if (IsWindows()) {
					var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
					return GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhys : 0;
				}
				if (File.Exists("/proc/meminfo")) {
					foreach (var line in File.ReadAllLines("/proc/meminfo")) {
						if (!line.StartsWith("MemTotal:")) continue;
						var fields = line.Substring(9).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
						long kilobytes;
						if (fields.Length > 0 && long.TryParse(fields[0], out kilobytes)) return kilobytes * 1024;
					}
				}
			} catch (Exception e) {
				Logger.LogUnimportantException("reading the memory size", e);
			}
			return 0;
		}

		private static bool IsWindows() {
			return Environment.OSVersion.Platform == PlatformID.Win32NT;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct MemoryStatusEx {
			public uint Length;
			public uint MemoryLoad;
			public ulong TotalPhys;
			public ulong AvailPhys;
			public ulong TotalPageFile;
			public ulong AvailPageFile;
			public ulong TotalVirtual;
			public ulong AvailVirtual;
			public ulong AvailExtendedVirtual;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
	}
}
