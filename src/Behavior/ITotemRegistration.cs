using Dornenor.Tiles;

namespace Dornenor.Behavior {
	/// <summary>
	/// A tile state (a stall, a lootable) that a totem claims when it scans its area; each night
	/// the totem activates it, with one item of loot when it uses loot, or deactivates it.
	/// </summary>
	public interface ITotemRegistration {
		bool TryClaimForTotem(Totem totem);
		TileConfiguration GetTileConfig();
		bool UsesLoot();
		bool IsActivated();
		void Activate(string loot);
		void Activate();
		void Deactivate();
	}
}
