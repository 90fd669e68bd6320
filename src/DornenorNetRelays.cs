/*
 * Keeps the relays read from staxelnetrelays.config, keyed by upper-cased id in a case-insensitive
 * dictionary. It lists them as id-to-name pairs, checks or picks a relay id, and builds lower-case
 * addresses of the form code!relay.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor {
	public class DornenorNetRelays {
		public Dictionary<string, RelayDefinition> Relays = new Dictionary<string, RelayDefinition>(System.StringComparer.OrdinalIgnoreCase);
		public DornenorNetRelays() {
			Initialize();
		}

		public void GetAvailableDornenorNetRelays(Blob blob) {
			foreach (var strKey in Relays.Keys.ToArray().OrderBy(s => s)) {
				var strName = Relays[strKey].NiceName;
				// NiceName is used as a translation key when the database has it, otherwise shown
				// as is.
				if (ClientContext.LanguageDatabase.ContainsTranslationKey(strName)) {
					strName = ClientContext.LanguageDatabase.GetTranslationString(Relays[strKey].NiceName);
				}
				blob.SetString(strKey, strName);
			}
		}

		public void Initialize() {
			Relays.Clear();
			Blob list = BlobResourceLoader.FetchBlob(GameContext.Resources, "staxelnetrelays.config");
			foreach (BlobEntry relay in list.FetchList("relays")) {
				Blob relayBlob = relay.Blob();
				if (!relayBlob.Contains("id")) throw new System.Exception("Missing relay Id");

				string id = relayBlob.GetString("id").ToUpperInvariant();
				string niceName = relayBlob.GetString("niceName", id);
				string message = relayBlob.GetString("message", "");
				double timezoneOffset = relayBlob.GetDouble("timezoneOffset");
				RelayDefinition definition = new RelayDefinition(id, niceName, message, timezoneOffset);
				// Add throws on a repeated id.
				Relays.Add(id, definition);
			}
			Blob.Deallocate(ref list);
		}

		public string GenerateDornenorNetAddress() {
			string relay = EnsureValidRelay(Constants.PreferredDornenorNetRelay);
			return (GameContext.RandomSource.NextReadableCode() + "!" + relay).ToLowerInvariant();
		}

		public string EnsureValidRelay(string relay)
		{
			RelayDefinition resultDefinition;
			if (Relays.TryGetValue(relay, out resultDefinition)) return resultDefinition.Id;
			// With no exact match, each relay's offset is compared with the local UTC offset in
			// hours, shifted by a random amount between -1 and 1.
			double offset = System.DateTimeOffset.Now.Offset.TotalHours;
			double delta = 200.0;
			var list = Relays.Values.ToArray();
			GameContext.RandomSource.Shuffle(list);
			float fuzz = GameContext.RandomSource.NextFloat(-1f, 1f);
			offset += fuzz;
			// This check comes after the random draws, and with no relays the result is an empty
			// id.
			if (Relays.Count == 0) return "";
			resultDefinition = list[0];
			foreach (RelayDefinition definition in list)
			{
				// The difference is wrapped into [-12, 12] and made absolute. A relay at 10
				// against a local -11 gives 21, wrapped to -3, a distance of 3. Ties keep the
				// earlier relay, so the shuffle decides between them.
				double zoneOffset = definition.TimezoneOffset - offset;
				while (zoneOffset < -12) zoneOffset += 24;
				while (zoneOffset > 12) zoneOffset -= 24;
				if (zoneOffset < 0) zoneOffset = -zoneOffset;
				if (delta > zoneOffset)
				{
					delta = zoneOffset;
					resultDefinition = definition;
				}
			}

			return resultDefinition.Id;
		}
	}

	public class RelayDefinition {
		public string Id;
		public string NiceName;
		public string Message;
		public double TimezoneOffset;

		public RelayDefinition(string id, string niceName, string message, double timezoneOffset) {
			this.Id = id;
			this.NiceName = niceName;
			this.Message = message;
			this.TimezoneOffset = timezoneOffset;
		}
	}
}
