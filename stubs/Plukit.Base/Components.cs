// Stands in for Plukit.Base.Components (the maker's base library): a set of component objects
// kept by their type (item, tile, weather and villager configurations hold their parts in one).
// Written from the callers in src/.
using System;
using System.Collections.Generic;

namespace Plukit.Base
{
	public sealed class Components : IDisposable
	{
		private readonly Dictionary<Type, object> _byType = new Dictionary<Type, object>();
		private readonly List<object> _ordered = new List<object>();

		/// <summary>Stores the component under its own run-time type, replacing one of the same type.</summary>
		public void SetTypeless(object component)
		{
			if (component == null) throw new ArgumentNullException("component");
			var type = component.GetType();
			object old;
			if (_byType.TryGetValue(type, out old)) _ordered.Remove(old);
			_byType[type] = component;
			_ordered.Add(component);
		}

		private bool TryFind<T>(out T component)
		{
			object value;
			if (_byType.TryGetValue(typeof(T), out value)) {
				component = (T)value;
				return true;
			}
			foreach (var candidate in _ordered) {
				if (candidate is T) {
					component = (T)candidate;
					return true;
				}
			}
			component = default(T);
			return false;
		}

		/// <summary>The component of type T (or the first one assignable to T); throws when there is none.</summary>
		public T Get<T>()
		{
			T component;
			if (!TryFind(out component)) throw new KeyNotFoundException("No component of type " + typeof(T).Name);
			return component;
		}

		/// <summary>The component of type T (or the first one assignable to T), or default(T).</summary>
		public T GetOrDefault<T>()
		{
			T component;
			TryFind(out component);
			return component;
		}

		/// <summary>The component of type T, made with new T() and stored first when there is none.</summary>
		public T Fetch<T>() where T : new()
		{
			T component;
			if (TryFind(out component)) return component;
			component = new T();
			SetTypeless(component);
			return component;
		}

		public bool Contains<T>()
		{
			T component;
			return TryFind(out component);
		}

		/// <summary>Every component assignable to T, in the order they were set.</summary>
		public IEnumerable<T> Select<T>()
		{
			foreach (var candidate in _ordered) {
				if (candidate is T) yield return (T)candidate;
			}
		}

		/// <summary>Disposes the components that are IDisposable and empties the set.</summary>
		public void Dispose()
		{
			foreach (var component in _ordered) {
				var disposable = component as IDisposable;
				if (disposable != null) disposable.Dispose();
			}
			_ordered.Clear();
			_byType.Clear();
		}
	}
}
