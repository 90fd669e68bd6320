// Stands in for Plukit.Base's Loader (the maker's base library, outside this repository): finds
// the builder classes of the registered assemblies and makes one instance of each. Written from
// the callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Plukit.Base {
	/// <summary>
	/// Keeps the assemblies registered with RegisterAssembly (the game) and a block list of
	/// assembly file names; each mod assembly ("*.mod") of the working folder that the block list
	/// does not name is loaded too. Instance calls create one new instance of every non-abstract
	/// class with a parameterless constructor, in a registered or mod assembly that is not
	/// blocked, that implements (or derives from) the asked type.
	/// </summary>
	public static class Loader {
		private static readonly List<Assembly> Assemblies = new List<Assembly>();
		private static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, Assembly> Mods = new Dictionary<string, Assembly>();

		public static void RegisterAssembly(Assembly assembly) {
			if (assembly == null) throw new ArgumentNullException("assembly");
			lock (Assemblies) {
				if (!Assemblies.Contains(assembly)) Assemblies.Add(assembly);
			}
		}

		private static Assembly[] RegisteredAssemblies() {
			Assembly[] registered;
			lock (Assemblies) {
				registered = Assemblies.ToArray();
			}
			return registered.Concat(ModAssemblies()).Distinct().ToArray();
		}

		/// <summary>The "*.mod" assemblies of the working folder that the block list does not name, each loaded once.</summary>
		private static IEnumerable<Assembly> ModAssemblies() {
			foreach (var file in Directory.GetFiles(Directory.GetCurrentDirectory(), "*.mod")) {
				var name = Path.GetFileNameWithoutExtension(file);
				lock (Blocked) {
					if (Blocked.Contains(Path.GetFileName(file)) || Blocked.Contains(name) || Blocked.Contains(name + ".dll")) continue;
				}
				Assembly assembly;
				lock (Mods) {
					if (!Mods.TryGetValue(file, out assembly)) Mods[file] = assembly = Assembly.LoadFrom(file);
				}
				yield return assembly;
			}
		}

		public static void ResetBlockList() {
			lock (Blocked) {
				Blocked.Clear();
			}
		}

		/// <summary>Blocks an assembly by file name ("Foo.dll") or simple name ("Foo").</summary>
		public static void RegisterBlockedDll(string name) {
			if (string.IsNullOrEmpty(name)) return;
			lock (Blocked) {
				Blocked.Add(name.Trim());
			}
		}

		private static bool IsBlocked(Assembly assembly) {
			var simple = assembly.GetName().Name;
			string file = null;
			try {
				if (!string.IsNullOrEmpty(assembly.Location)) file = Path.GetFileName(assembly.Location);
			} catch (NotSupportedException) {
				// dynamic assembly: no file
			}
			lock (Blocked) {
				return Blocked.Contains(simple) || Blocked.Contains(simple + ".dll") || (file != null && Blocked.Contains(file));
			}
		}

		private static IEnumerable<Type> Candidates() {
			foreach (var assembly in RegisteredAssemblies()) {
				if (IsBlocked(assembly)) continue;
				Type[] types;
				try {
					types = assembly.GetTypes();
				} catch (ReflectionTypeLoadException e) {
					types = e.Types.Where(t => t != null).ToArray();
				}
				foreach (var type in types) {
					if (!type.IsClass || type.IsAbstract || type.ContainsGenericParameters) continue;
					if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) continue;
					yield return type;
				}
			}
		}

		private static object Create(Type type) {
			try {
				return Activator.CreateInstance(type, true);
			} catch (TargetInvocationException e) {
				throw new Exception("Failed to create an instance of " + type.FullName, e.InnerException ?? e);
			}
		}

		/// <summary>One new instance of every class implementing T.</summary>
		public static List<T> Instance<T>() {
			var result = new List<T>();
			var wanted = typeof(T);
			foreach (var type in Candidates()) {
				if (wanted.IsAssignableFrom(type)) result.Add((T)Create(type));
			}
			return result;
		}

		/// <summary>
		/// For each key (the full name of a type), adds one new instance of every class implementing
		/// that type to the key's list.
		/// </summary>
		public static void Instance(Dictionary<string, List<object>> builders) {
			if (builders == null) throw new ArgumentNullException("builders");
			var wanted = new List<KeyValuePair<Type, List<object>>>();
			var byName = new Dictionary<string, Type>();
			foreach (var type in AllTypes()) {
				if (type.FullName != null && builders.ContainsKey(type.FullName) && !byName.ContainsKey(type.FullName)) byName.Add(type.FullName, type);
			}
			foreach (var pair in builders) {
				Type type;
				if (!byName.TryGetValue(pair.Key, out type)) type = Type.GetType(pair.Key, false);
				if (type == null) throw new Exception("Loader cannot find the type " + pair.Key);
				wanted.Add(new KeyValuePair<Type, List<object>>(type, pair.Value));
			}
			foreach (var type in Candidates()) {
				foreach (var pair in wanted) {
					if (pair.Key.IsAssignableFrom(type)) pair.Value.Add(Create(type));
				}
			}
		}

		private static IEnumerable<Type> AllTypes() {
			foreach (var assembly in RegisteredAssemblies().Concat(AppDomain.CurrentDomain.GetAssemblies()).Distinct()) {
				Type[] types;
				try {
					types = assembly.GetTypes();
				} catch (ReflectionTypeLoadException e) {
					types = e.Types.Where(t => t != null).ToArray();
				} catch (NotSupportedException) {
					continue;
				}
				foreach (var type in types) yield return type;
			}
		}
	}
}
