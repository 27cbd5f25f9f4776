/*
 * A Collection<T> that runs one callback after every insert, replacement, removal or clear, once
 * the base change is done; ModelObjectPageViewModel uses it to raise a change of its list
 * property.
 */
using System;
using System.Collections.ObjectModel;

namespace Velvarel.Node.Application
{
	/// <summary>
	/// A list that calls back whenever its items change.
	/// </summary>
	public class NotifyChangesCollection<T> : Collection<T>
	{
		private readonly Action changed;

		public NotifyChangesCollection(Action changed)
		{
			this.changed = changed;
		}

		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			OnChanged();
		}

		protected override void SetItem(int index, T item)
		{
			base.SetItem(index, item);
			OnChanged();
		}

		protected override void RemoveItem(int index)
		{
			base.RemoveItem(index);
			OnChanged();
		}

		protected override void ClearItems()
		{
			base.ClearItems();
			OnChanged();
		}

		private void OnChanged()
		{
			// A null callback is allowed and turns this into a plain collection.
			if (changed != null)
			{
				changed();
			}
		}
	}
}
