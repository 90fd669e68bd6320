/*
 * Tracks player rights, bans and mutes in memory, and stores rights and bans in rights.config and
 * banlist.config, which it reads and writes through GameContext.ContentLoader. Initialize loads
 * both files into the lookup tables. If a rights check arrives before any rights.config has been
 * loaded, a default file is written for the asking player and Initialize runs again. Register,
 * promote and demote each reread rights.config, edit that uid's entry, write the whole file back
 * and then patch the in-memory uid table. Bans are rewritten in full on every change, while mutes
 * live only in memory with an expiry time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plukit.Base;
using Dornenor.Player;

namespace Dornenor.Rights {
	public sealed class RightsManager {
		/// <summary>
		/// Maps username to rights and is filled only from the byName section of rights.config; no
		/// method in this class writes that section.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> _rightsByName = new Dictionary<string, HashSet<string>>();
		/// <summary>
		/// Maps uid to rights; it is loaded from the byUid section and edited in place by the
		/// register, promote and demote methods.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> _rightsByUid = new Dictionary<string, HashSet<string>>();
		/// <summary>
		/// Maps username to uid, and a later entry for a name overwrites an earlier one; Initialize
		/// does not clear this map.
		/// </summary>
		private readonly Dictionary<string, string> _uidsByName = new Dictionary<string, string>();

		private readonly List<Ban> _banList = new List<Ban>();
		/// <summary>
		/// Maps uid to mute expiry; it is kept only in memory and never saved.
		/// </summary>
		private readonly Dictionary<string, Timestep> _mutedUserUids = new Dictionary<string, Timestep>();

		// Big enough to fit all the JSON within a non-corrupted rights.config without reallocating.
		private const int StreamAllocatorSize = 2048;

		/// <summary>
		/// Set only by Initialize after rights.config has been read; while it is false, HasRight
		/// and CreateFullRights write a default file.
		/// </summary>
		private bool _rightsConfigured;

		/// <summary>
		/// The rights added or removed as a group by PromoteUser and DemoteUser, and given in
		/// memory to the first user RegisterUser adds.
		/// </summary>
		private static readonly string[] PromotedAdminRights = {
			"admin",
			"console",
			"fly",
			"noclip",
			"creative"
		};

		private class Ban {
			public readonly string Username;
			public readonly string Uid;
			public readonly string Reason;
			public readonly string When;
			/// <summary>
			/// Mutable so UnbanUser can deactivate an entry while keeping it in the saved list.
			/// </summary>
			public bool Active;

			public Ban(string username,
				string uid,
				string reason,
				string when,
				bool active)
			{
				Username = username;
				Uid = uid;
				Reason = reason;
				When = when;
				Active = active;
			}
		}

		/// <summary>
		/// Stream allocator; used to avoid GC allocations
		/// </summary>
		private struct MemoryStreamResource : IDisposable
		{
			public MemoryStream Stream;

			public void Dispose()
			{
				Stream.Dispose();
			}

			/// <summary>
			/// Each call creates a new MemoryStream with StreamAllocatorSize initial capacity; the
			/// using blocks dispose it through Dispose.
			/// </summary>
			public static MemoryStreamResource Allocate()
			{
				return new MemoryStreamResource { Stream = new MemoryStream(StreamAllocatorSize) };
			}
		}

		/// <summary>
		/// Runs the same check as HasRight, so it can also write the default rights.config as a
		/// side effect; on failure it throws a plain Exception naming the player, uid and right.
		/// </summary>
		public void AssertRight(string username, string uid, string right) {
			if (!this.HasRight(username, uid, right)) {
				throw new Exception(string.Format(CultureInfo.InvariantCulture, "Player '{0}':{1} does not have '{2}' right", username, uid, right));
			}
		}

		/// <summary>
		/// Checks the name rights before the uid rights, and either set grants the request if it
		/// holds the exact right or the wildcard all. Example: byName bob = {fly} and byUid u1 =
		/// {all} returns true for (bob, u1, admin) through the uid set.
		/// </summary>
		public bool HasRight(string username, string uid, string right) {
			if (!_rightsConfigured) {
				// With no loaded config, this writes one that grants the caller only tutorial and
				// owner and then reloads, so the first player checked becomes the file's only
				// entry.
				this.CreateBasicRights(username, uid, false);
			}
			if (_rightsByName.TryGetValue(username, out var rights)) {
				if (rights.Contains(right)) {
					return true;
				}
				if (rights.Contains("all")) {
					return true;
				}
			}
			if (_rightsByUid.TryGetValue(uid, out rights)) {
				if (rights.Contains(right)) {
					return true;
				}
				if (rights.Contains("all")) {
					return true;
				}
			}
			return false;
		}

		public bool RegisterUser(string username, string uid) {
			var firstUser = false;
			if (uid.IsNullOrEmpty() || username.IsNullOrEmpty()) {
				throw new Exception("Username and uid required when granting rights.");
			}
			// A uid already in the in-memory table returns false without reading or writing the
			// file.
			if (_rightsByUid.ContainsKey(uid)) {
				return false;
			}
			var blob = BlobAllocator.Blob(true);
			using (var reader = GameContext.ContentLoader.ReadLocalStream("rights.config", false)) {
				if (reader == null) {
					// Without a rights.config nothing is registered, and the method returns false.
					return false;
				}
				blob.LoadJsonStream(reader);
			}
			var blobByUid = blob.FetchBlob("byUid");
			// An empty byUid section marks the first registration, which receives
			// PromotedAdminRights below.
			if (!blobByUid.KeyValueIteratable.Any()) {
				//this is the first registered user
				firstUser = true;
			}
			// FetchBlob creates or reuses this uid's entry; only the username is written to it
			// here.
			var newUserBlob = blobByUid.FetchBlob(uid);
			newUserBlob.SetString("username", username);
			using (var stream = MemoryStreamResource.Allocate()) {
				blob.SaveJsonStream(stream.Stream);
				// SaveJsonStream leaves the position at the end, so the stream is rewound so that
				// the write starts from the JSON's first byte.
				stream.Stream.Seek(0, SeekOrigin.Begin);
				GameContext.ContentLoader.WriteLocalStream("rights.config", stream.Stream);
			}
			// The first user's promoted rights go only into this in-memory set, not into the file
			// entry written above.
			_rightsByUid.Add(uid, new HashSet<string>(firstUser ? PromotedAdminRights : new string[] { }));
			_uidsByName[username] = uid;
			return true;
		}

		public bool DemoteUser(string username, string uid, PlayerEntityLogic user) {
			if (uid.IsNullOrEmpty() || username.IsNullOrEmpty()) {
				throw new Exception("Username and uid required when granting rights.");
			}
			// A banned user is never changed, and the method returns false.
			if (this.IsBanned(username, uid)) {
				return false;
			}
			// needsDemote stays true only when HasRight fails for every promoted right, which
			// counts all as holding them; then there is nothing to remove, and true is returned
			// without a write.
			var needsDemote = true;
			foreach(var right in PromotedAdminRights) {
				if (!this.HasRight(username, uid, right)) {
					continue;
				}
				needsDemote = false;
				break;
			}
			if (needsDemote) {
				return true;
			}
			var blob = BlobAllocator.Blob(true);
			using (var reader = GameContext.ContentLoader.ReadLocalStream("rights.config", false)) {
				if (reader == null) {
					return false;
				}
				blob.LoadJsonStream(reader);
			}
			var blobByUid = blob.FetchBlob("byUid");
			var userBlob = blobByUid.FetchBlob(uid);
			userBlob.SetString("username", username);
			var userRights = userBlob.FetchList("rights");
			// Passing the list through a HashSet drops duplicates before the promoted rights are
			// removed and the list is written back; the original order is not kept.
			var rights = new HashSet<string>();
			foreach (var right in userRights) {
				rights.Add(right.GetString());
			}
			rights.ExceptWith(PromotedAdminRights);
			userRights.Clear();
			userBlob.AppendStringList("rights", rights);
			using (var stream = MemoryStreamResource.Allocate()) {
				blob.SaveJsonStream(stream.Stream);
				stream.Stream.Seek(0, SeekOrigin.Begin);
				GameContext.ContentLoader.WriteLocalStream("rights.config", stream.Stream);
			}
			// Only the uid set is edited; rights granted by username in _rightsByName are
			// untouched, so HasRight can still pass through them.
			if (_rightsByUid.TryGetValue(uid, out rights)) {
				rights.ExceptWith(PromotedAdminRights);
			}
			// A null player entity is allowed, and in that case only the stored rights change.
			if (user != null) {
				user.SetAdmin(false);
			}
			return true;
		}

		public bool PromoteUser(string username, string uid, PlayerEntityLogic user) {
			if (uid.IsNullOrEmpty() || username.IsNullOrEmpty()) {
				throw new Exception("Username and uid required when granting rights.");
			}
			if (this.IsBanned(username, uid)) {
				return false;
			}
			// needsPromote stays true only when HasRight passes for every promoted right; such a
			// user is left alone, and true is returned.
			var needsPromote = true;
			foreach(var right in PromotedAdminRights) {
				if (this.HasRight(username, uid, right)) {
					continue;
				}
				needsPromote = false;
				break;
			}
			if (needsPromote) {
				return true;
			}
			var blob = BlobAllocator.Blob(true);
			using (var reader = GameContext.ContentLoader.ReadLocalStream("rights.config", false)) {
				if (reader == null) {
					return false;
				}
				blob.LoadJsonStream(reader);
			}
			var blobByUid = blob.FetchBlob("byUid");
			var userBlob = blobByUid.FetchBlob(uid);
			userBlob.SetString("username", username);
			var userRights = userBlob.FetchList("rights");
			var rights = new HashSet<string>();
			foreach (var right in userRights) {
				rights.Add(right.GetString());
			}
			// Merges the promoted rights into the set, which keeps each right once even if some
			// were already listed.
			rights.AddAll(PromotedAdminRights);
			userRights.Clear();
			userBlob.AppendStringList("rights", rights);
			using (var stream = MemoryStreamResource.Allocate()) {
				blob.SaveJsonStream(stream.Stream);
				stream.Stream.Seek(0, SeekOrigin.Begin);
				GameContext.ContentLoader.WriteLocalStream("rights.config", stream.Stream);
			}
			// A uid not yet in memory gets a new set that holds just the promoted rights.
			if (!_rightsByUid.TryGetValue(uid, out rights)) {
				_rightsByUid.Add(uid, new HashSet<string>(PromotedAdminRights));
			} else {
				rights.AddAll(PromotedAdminRights);
			}
			if (user != null) {
				user.SetAdmin(true);
			}
			return true;
		}

		/// <summary>
		/// A uid match is checked first. A name match counts only if either the ban or the query
		/// has no uid: with ban (bob, u1), the query (bob, u2) is not banned, but (bob, empty) is.
		/// </summary>
		public bool IsBanned(string username, string uid)
		{
			if(!uid.IsNullOrEmpty())
				foreach(var test in this._banList)
					if(test.Active && test.Uid == uid)
						return true;
			if(!username.IsNullOrEmpty())
				foreach(var test in this._banList)
					if(test.Active && test.Username == username)
						if(test.Uid.IsNullOrEmpty() || uid.IsNullOrEmpty())
							return true;
			return false;
		}
		
		public bool BanUser(string username, string uid, string reason)
		{
			if (this.IsBanned(username, uid)) {
				return false;
			}
			// Admins, including holders of all, cannot be banned; this check may also write the
			// default rights.config.
			if (this.HasRight(username, uid, "admin")) {
				return false;
			}
			// Records UtcNow with milliseconds, and the K specifier appends Z because the DateTime
			// is UTC.
			this._banList.Add(new Ban(username, uid, reason, DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK"), true));
			this.SaveBans();
			return true;
		}

		private void SaveBans()
		{
			// Rebuilds the whole banned list from _banList each time, inactive entries included,
			// and overwrites banlist.config; null fields are saved as empty strings.
			var blob = BlobAllocator.Blob(true);
			var bannedList = blob.FetchList("banned");
			foreach(var ban in this._banList)
			{
				var entry = BlobAllocator.ListEntry();
				entry.Blob().SetString("username", ban.Username ?? "");
				entry.Blob().SetString("uid", ban.Uid ?? "");
				entry.Blob().SetString("reason", ban.Reason ?? "");
				entry.Blob().SetString("when", ban.When ?? "");
				entry.Blob().SetBool("active", ban.Active);
				bannedList.Add(entry);
			}
			using(var stream = MemoryStreamResource.Allocate())
			{
				blob.SaveJsonStream(stream.Stream);
				stream.Stream.Seek(0, SeekOrigin.Begin);
				GameContext.ContentLoader.WriteLocalStream("banlist.config", stream.Stream);
				Blob.Deallocate(ref blob);
			}
		}

		public bool UnbanUser(string username, string uid)
		{
			// Only an active ban can be lifted; otherwise the method returns false and writes
			// nothing.
			if (!this.IsBanned(username, uid)) {
				return false;
			}
			// Deactivates every entry that matches the uid or the username, not just the one
			// IsBanned found, so a player with several bans is fully cleared.
			if(!uid.IsNullOrEmpty())
				foreach(var test in this._banList)
					if(test.Uid == uid)
						test.Active = false;
			if(!username.IsNullOrEmpty())
				foreach(var test in this._banList)
					if(test.Username == username)
						test.Active = false;
			this.SaveBans();
			return true;
		}

		public bool IsMuted(string uid) {
			// Checks only whether the uid is present; a mute whose time has passed still counts
			// until UnmuteUser removes it.
			return _mutedUserUids.ContainsKey(uid);
		}

		public bool MuteUser(string uid, string username, Timestep now, int minutes) {
			if (this.HasRight(username, uid, "admin")) {
				return false;
			}
			// Muting again replaces the earlier expiry rather than extending it; admins are
			// refused with false.
			this._mutedUserUids[uid] = now + TimeSpan.FromMinutes(minutes);
			return true;
		}

		public bool UnmuteUser(string uid) {
			return _mutedUserUids.Remove(uid);
		}

		public IEnumerable<string> GetExpiredMutes(Timestep step) {
			// Returns a lazy query over the live dictionary; a uid counts as expired once step is
			// strictly past its stored time. Copy the result before calling UnmuteUser during
			// enumeration, because a Dictionary rejects changes while it is being enumerated.
			return _mutedUserUids.Where(user => step > user.Value).Select(user => user.Key);
		}

		public void CreateFullRights(string username, string uid) {
			// Has an effect only before any rights.config is loaded; the named player then gets
			// the full default rights list.
			if (!_rightsConfigured) {
				this.CreateBasicRights(username, uid, true);
			}
		}

		private void CreateBasicRights(string username, string uid, bool grantFullRights) {

			if (grantFullRights) {
				Logger.WriteLine("No rights.config file found in LocalContent, creating default rights.config and granting " + username + " full rights.");
			} else {
				Logger.WriteLine("No rights.config file found in LocalContent, creating default rights.config");
			}

			// The new config replaces rights.config entirely and keeps nothing from any earlier
			// file.
			var newConfig = BlobAllocator.Blob(true);
			var byUid = newConfig.FetchBlob("byUid");

			var newUserBlob = byUid.FetchBlob(uid);
			newUserBlob.SetString("username", username);
			if (grantFullRights) {
				newUserBlob.AppendStringList("rights", new[] {
					"admin",
					"premium",
					"free",
					"console",
					"uploadAssetBlob",
					"fly",
					"noclip",
					"creative",
					"tutorial",
					"owner"
				});
			} else {
				newUserBlob.AppendStringList("rights", new[] {
					"tutorial",
					"owner"
				});
			}

			using (var stream = MemoryStreamResource.Allocate()) {
				newConfig.SaveJsonStream(stream.Stream);
				stream.Stream.Seek(0, SeekOrigin.Begin);
				GameContext.ContentLoader.WriteLocalStream("rights.config", stream.Stream);
			}
			// The reload sets _rightsConfigured once the new file has been read back, which stops
			// the default from being written again.
			this.Initialize();
		}

		public bool TryGetUIDByUsername(string username, out string uid) {
			return this._uidsByName.TryGetValue(username, out uid);
		}

		public void Initialize() {
			// Clears the name table, the uid table and the bans; _uidsByName and the mutes are
			// kept.
			this._rightsByName.Clear();
			this._rightsByUid.Clear();
			this._banList.Clear();
			var blob = BlobAllocator.Blob(true);
			try {
				using (var reader = GameContext.ContentLoader.ReadLocalStream("rights.config", false)) {
					if (reader != null) {
						blob.LoadJsonStream(reader);
						this._rightsConfigured = true;
					}
				}
			} catch (Exception readException) {
				Logger.LogException("Failed to load rights.config. Default rights will be generated.", readException);
				try {
					AtomicFile.Move(GameContext.ContentLoader.GetFullLocalPath("rights.config"), GameContext.ContentLoader.GetFullLocalPath("rights_corrupted.config"));
				} catch (Exception) {
				}
			}

			// Each byName entry is a plain list of right strings keyed by username.
			var byName = blob.FetchBlob("byName");
			foreach (var element in byName.KeyValueIteratable) {
				var key = element.Key;
				if (!_rightsByName.TryGetValue(key, out var rights)) {
					rights = new HashSet<string>();
					this._rightsByName.Add(key, rights);
				}
				foreach (var entry in element.Value.List()) {
					rights.Add(entry.GetString());
				}
			}
			var byUid = blob.FetchBlob("byUid");
			foreach(var element in byUid.KeyValueIteratable)
			{
				var key = element.Key;
				if (!_rightsByUid.TryGetValue(key, out var rights)) {
					rights = new HashSet<string>();
					this._rightsByUid.Add(key, rights);
				}
				// Each byUid entry is an object with a rights list and a username, and that
				// username also fills _uidsByName.
				var userBlob = element.Value.Blob();
				foreach (var entry in userBlob.FetchList("rights")) {
					rights.Add(entry.GetString());
				}
				_uidsByName[userBlob.GetString("username")] = key;
			}
			Blob.Deallocate(ref blob);

			var banBlob = BlobAllocator.Blob(true);
			try {
				using (var banReader = GameContext.ContentLoader.ReadLocalStream("banlist.config", false)) {
					if (banReader != null) {
						banBlob.LoadJsonStream(banReader);
					}
				}
			} catch (Exception readException) {
				Logger.LogException("Failed to load banlist.config.", readException);
				try {
					AtomicFile.Move(GameContext.ContentLoader.GetFullLocalPath("banlist.config"), GameContext.ContentLoader.GetFullLocalPath("banlist_corrupted.config"));
				} catch (Exception) {
				}
			}

			var bannedList = banBlob.FetchList("banned");
			foreach(var ban in bannedList)
			{
				var entryBlob = ban.Blob();
				var username = entryBlob.GetString("username");
				// A missing uid, reason or when defaults to empty, and a missing active flag
				// defaults to true, so an entry without them loads as an active ban.
				var uid = entryBlob.GetString("uid", "");
				var reason = entryBlob.GetString("reason", "");
				var when = entryBlob.GetString("when", "");
				var active = entryBlob.GetBool("active", true);
				this._banList.Add(new Ban(username, uid, reason, when, active));
			}
			Blob.Deallocate(ref banBlob);
		}
	}
}
