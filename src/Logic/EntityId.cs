/*
 * Wraps a long id, with 0 meaning null. Equality, hashing and ordering all use only that number.
 * ServerAssigned accepts 0 up to, but not including, 2000000000000000000; for example, 5 passes
 * and -1 fails.
 */
using System;
using System.Globalization;

namespace Dornenor.Logic
{
public struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
{
	public readonly long Id;
	public static EntityId NullEntityId = new EntityId(0L);

	public EntityId(long id)
	{
		this.Id = id;
	}

	public bool Equals(EntityId other)
	{
		return this.Id == other.Id;
	}

	public bool IsNull(){
		return this.Id == 0L;
	}


	/// <summary>
	/// Lets a plain long be used wherever an EntityId is expected.
	/// </summary>
	public static implicit operator EntityId(long id)
	{
		return new EntityId(id);
	}

	public static bool operator ==(EntityId left, EntityId right)
	{
		return left.Id == right.Id;
	}

	public static bool operator !=(EntityId left, EntityId right)
	{
		return left.Id != right.Id;
	}

	public override bool Equals(object obj)
	{
		return this.Id == ((EntityId)obj).Id;
	}

	public override int GetHashCode()
	{
		return this.Id.GetHashCode();
	}

	public int CompareTo(EntityId other)
	{
		if (this.Id < other.Id)
		{
			return -1;
		}
		if (this.Id > other.Id)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Uses invariant culture, so the text is the same regardless of locale.
	/// </summary>
	public override string ToString()
	{
		return this.Id.ToString(CultureInfo.InvariantCulture);
	}

	public bool ServerAssigned()
	{
		return this.Id >= 0L && this.Id < 2000000000000000000L;
	}
}
}
