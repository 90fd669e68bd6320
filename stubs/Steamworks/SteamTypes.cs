// Stand-in for Steamworks.NET's id and handle types (Steamworks namespace): CSteamID, AppId_t,
// SteamAPICall_t, PublishedFileId_t, UGCQueryHandle_t and UGCUpdateHandle_t. Each wraps the raw
// 64- or 32-bit value the way the real ones do, with value equality so they work as dictionary
// keys and in comparisons against their Invalid/Nil values.
using System;

namespace Steamworks {
	/// <summary>
	/// Unlike Steamworks.NET's CSteamID, this stub has no IComparable, no ordering operators and no
	/// conversion back to ulong, so ids can't be sorted or cast to ulong here; code reads m_SteamID
	/// instead.
	/// </summary>
	public struct CSteamID : IEquatable<CSteamID> {
		public static readonly CSteamID Nil = new CSteamID();

		public ulong m_SteamID;

		public CSteamID(ulong id) {
			m_SteamID = id;
		}

		public static explicit operator CSteamID(ulong value) {
			return new CSteamID(value);
		}

		public static bool operator ==(CSteamID x, CSteamID y) {
			return x.m_SteamID == y.m_SteamID;
		}

		public static bool operator !=(CSteamID x, CSteamID y) {
			return !(x == y);
		}

		public bool Equals(CSteamID other) {
			return m_SteamID == other.m_SteamID;
		}

		public override bool Equals(object other) {
			return other is CSteamID && this == (CSteamID)other;
		}

		public override int GetHashCode() {
			return m_SteamID.GetHashCode();
		}

		public override string ToString() {
			return m_SteamID.ToString();
		}
	}

	/// <summary>
	/// Steamworks.NET's AppId_t also has an Invalid value (0) and explicit conversions to and from
	/// uint; this stub has neither, so code must build it through the constructor and read m_AppId.
	/// </summary>
	public struct AppId_t : IEquatable<AppId_t> {
		public uint m_AppId;

		public AppId_t(uint value) {
			m_AppId = value;
		}

		public static bool operator ==(AppId_t x, AppId_t y) {
			return x.m_AppId == y.m_AppId;
		}

		public static bool operator !=(AppId_t x, AppId_t y) {
			return !(x == y);
		}

		public bool Equals(AppId_t other) {
			return m_AppId == other.m_AppId;
		}

		public override bool Equals(object other) {
			return other is AppId_t && this == (AppId_t)other;
		}

		public override int GetHashCode() {
			return m_AppId.GetHashCode();
		}

		public override string ToString() {
			return m_AppId.ToString();
		}
	}

	/// <summary>
	/// Handle of an asynchronous Steam call; its result arrives through a CallResult.
	/// </summary>
	public struct SteamAPICall_t : IEquatable<SteamAPICall_t> {
		public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0x0ul);

		public ulong m_SteamAPICall;

		public SteamAPICall_t(ulong value) {
			m_SteamAPICall = value;
		}

		public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) {
			return x.m_SteamAPICall == y.m_SteamAPICall;
		}

		public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) {
			return !(x == y);
		}

		public bool Equals(SteamAPICall_t other) {
			return m_SteamAPICall == other.m_SteamAPICall;
		}

		public override bool Equals(object other) {
			return other is SteamAPICall_t && this == (SteamAPICall_t)other;
		}

		public override int GetHashCode() {
			return m_SteamAPICall.GetHashCode();
		}

		public override string ToString() {
			return m_SteamAPICall.ToString();
		}
	}

	/// <summary>
	/// Id of a Workshop item.
	/// </summary>
	public struct PublishedFileId_t : IEquatable<PublishedFileId_t> {
		public static readonly PublishedFileId_t Invalid = new PublishedFileId_t(0xFFFFFFFFFFFFFFFFul);

		public ulong m_PublishedFileId;

		public PublishedFileId_t(ulong value) {
			m_PublishedFileId = value;
		}

		public static bool operator ==(PublishedFileId_t x, PublishedFileId_t y) {
			return x.m_PublishedFileId == y.m_PublishedFileId;
		}

		public static bool operator !=(PublishedFileId_t x, PublishedFileId_t y) {
			return !(x == y);
		}

		public bool Equals(PublishedFileId_t other) {
			return m_PublishedFileId == other.m_PublishedFileId;
		}

		public override bool Equals(object other) {
			return other is PublishedFileId_t && this == (PublishedFileId_t)other;
		}

		public override int GetHashCode() {
			return m_PublishedFileId.GetHashCode();
		}

		public override string ToString() {
			return m_PublishedFileId.ToString();
		}
	}

	/// <summary>
	/// Handle of a Workshop (UGC) details query.
	/// </summary>
	public struct UGCQueryHandle_t : IEquatable<UGCQueryHandle_t> {
		public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t(0xFFFFFFFFFFFFFFFFul);

		public ulong m_UGCQueryHandle;

		public UGCQueryHandle_t(ulong value) {
			m_UGCQueryHandle = value;
		}

		public static bool operator ==(UGCQueryHandle_t x, UGCQueryHandle_t y) {
			return x.m_UGCQueryHandle == y.m_UGCQueryHandle;
		}

		public static bool operator !=(UGCQueryHandle_t x, UGCQueryHandle_t y) {
			return !(x == y);
		}

		public bool Equals(UGCQueryHandle_t other) {
			return m_UGCQueryHandle == other.m_UGCQueryHandle;
		}

		public override bool Equals(object other) {
			return other is UGCQueryHandle_t && this == (UGCQueryHandle_t)other;
		}

		public override int GetHashCode() {
			return m_UGCQueryHandle.GetHashCode();
		}

		public override string ToString() {
			return m_UGCQueryHandle.ToString();
		}
	}

	/// <summary>
	/// Handle of a pending Workshop item update.
	/// </summary>
	public struct UGCUpdateHandle_t : IEquatable<UGCUpdateHandle_t> {
		public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(0xFFFFFFFFFFFFFFFFul);

		public ulong m_UGCUpdateHandle;

		public UGCUpdateHandle_t(ulong value) {
			m_UGCUpdateHandle = value;
		}

		public static bool operator ==(UGCUpdateHandle_t x, UGCUpdateHandle_t y) {
			return x.m_UGCUpdateHandle == y.m_UGCUpdateHandle;
		}

		public static bool operator !=(UGCUpdateHandle_t x, UGCUpdateHandle_t y) {
			return !(x == y);
		}

		public bool Equals(UGCUpdateHandle_t other) {
			return m_UGCUpdateHandle == other.m_UGCUpdateHandle;
		}

		public override bool Equals(object other) {
			return other is UGCUpdateHandle_t && this == (UGCUpdateHandle_t)other;
		}

		public override int GetHashCode() {
			return m_UGCUpdateHandle.GetHashCode();
		}

		public override string ToString() {
			return m_UGCUpdateHandle.ToString();
		}
	}
}
