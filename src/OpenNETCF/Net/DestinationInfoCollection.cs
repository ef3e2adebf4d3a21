using System.Runtime.InteropServices.ComTypes;
using System.Collections;

namespace OpenNETCF.Net
{
	///<summary>
	/// A collection of <see cref="DestinationInfo"/> items
	///</summary>
	public class DestinationInfoCollection : CollectionBase
	{
		///<summary>
		/// Create a new instance of the <see cref="DestinationInfoCollection"/> class
		///</summary>
		public DestinationInfoCollection()
		{
		}

		///<summary>
		/// Create a new instance of the <see cref="DestinationInfoCollection"/> class with an array 
		/// of <see cref="DestinationInfo"/> items
		///</summary>
		///<param name="items">an array of <see cref="DestinationInfo"/> items<para>&#160;</para></param>
		public DestinationInfoCollection(DestinationInfo[] items)
		{
			this.AddRange(items);
		}

		///<summary>
		/// Create a new instance of the <see cref="DestinationInfoCollection"/> class with a 
		///<see cref="DestinationInfoCollection"/>
		///</summary>
		///<param name="items">a <see cref="DestinationInfoCollection"/></param>
		public DestinationInfoCollection(DestinationInfoCollection items)
		{
			// The constructors call the virtual AddRange, so an override in a derived class runs
			// before that class's own constructor body.
			this.AddRange(items);
		}

		///<summary>
		/// Add an array of <see cref="DestinationInfo"/> items to the collection
		///</summary>
		///<param name="items">An array of <see cref="DestinationInfo"/> items</param>
		public virtual void AddRange(DestinationInfo[] items)
		{
			// Items go in one at a time through List, so CollectionBase validation runs for each.
			// If one fails, the items before it stay added. A null array throws from the foreach.
			foreach (DestinationInfo item in items)
			{
				this.List.Add(item);
			}
		}

		/// <summary>
		/// Add an existing <see cref="DestinationInfoCollection"/> to the collection
		/// </summary>
		/// <param name="items">A <see cref="DestinationInfoCollection"/></param>
		public virtual void AddRange(DestinationInfoCollection items)
		{
			// Adding a collection to itself fails: the list grows while it is being enumerated,
			// and the enumerator throws InvalidOperationException.
			foreach (DestinationInfo item in items)
			{
				this.List.Add(item);
			}
		}

		///<summary>
		/// Add a single <see cref="DestinationInfo"/> to the collection
		///</summary>
		///<param name="value">A <see cref="DestinationInfo"/></param>
		public virtual void Add(DestinationInfo value)
		{
			// CollectionBase rejects null here with ArgumentNullException.
			this.List.Add(value);
		}

		///<summary>
		/// Determines if the collection contains a given <see cref="DestinationInfo"/> item
		///</summary>
		///<param name="value">A <see cref="DestinationInfo"/> item<para>&#160;</para></param>
		///<returns>True if the contains the item</returns>
		public virtual bool Contains(DestinationInfo value)
		{
			return this.List.Contains(value);
		}

		///<summary>
		/// Returns the position of the specified <see cref="DestinationInfo"/> in the collection
		///</summary>
		///<param name="value">A <see cref="DestinationInfo"/></param>
		///<returns>an inteeger indicating the zero-based position of the item.  returns -1 if the
		///specified <see cref="DestinationInfo"/> was not found</returns>
		public virtual int IndexOf(DestinationInfo value)
		{
			return this.List.IndexOf(value);
		}

		///<summary>
		/// Insert a <see cref="DestinationInfo"/> object into the collection
		///</summary>
		///<param name="index">the position into which the item should be inserted</param>
		///<param name="value">The <see cref="DestinationInfo"/> to be inserted</param>
		public virtual void Insert(int index, DestinationInfo value)
		{
			this.List.Insert(index, value);
		}

		///<summary>
		/// Gets a <see cref="DestinationInfo"/> object from the collection
		///</summary>
		///<param name="index">The position of the item to retrieve</param>
		///<returns>a <see cref="DestinationInfo"/> object from the collection</returns>
		public virtual DestinationInfo this[int index]
		{
			// The cast fails if a different type was stored through the untyped IList interface.
			get { return (DestinationInfo)(this.List[index]); }
			set { this.List[index] = value; }
		}

		///<summary>
		/// Remove a <see cref="DestinationInfo"/> item from the collection
		///</summary>
		///<param name="value">the <see cref="DestinationInfo"/> item to be removed</param>
		public virtual void Remove(DestinationInfo value)
		{
			this.List.Remove(value);
		}

		///<summary>
		/// Returns an enunumerator for the collection
		///</summary>
		///<returns>an enumerator for the collection</returns>
		public virtual new Enumerator GetEnumerator()
		{
			// Hides the CollectionBase enumerator so foreach over this type yields
			// DestinationInfo. Through a CollectionBase or IEnumerable reference, the base
			// enumerator is still used.
			return new Enumerator(this);
		}
		///<summary>
		/// A custom enumerator for the <see cref="DestinationInfoCollection"/> class
		///</summary>
		public class Enumerator : IEnumerator
		{
			///<exclude/>
			private IEnumerator wrapped;
			
			///<summary>
			/// Create a new instance of the class
			///</summary>
			///<param name="collection">a <see cref="DestinationInfoCollection"/></param>
			public Enumerator(DestinationInfoCollection collection)
			{
				// Cast to CollectionBase so the base, untyped enumerator is used. Calling
				// collection.GetEnumerator() would reach the hiding method below, which builds
				// another Enumerator and recurses without end.
				this.wrapped = ((CollectionBase)collection).GetEnumerator();
			}

			///<summary>
			/// Returns the current object in the collection
			///</summary>
			public DestinationInfo Current
			{
				get { return (DestinationInfo)(this.wrapped.Current); }
			}
			///<exclude/>
			object IEnumerator.Current
			{
				get { return (DestinationInfo)(this.wrapped.Current); }
			}
			///<summary>
			/// Move to the next item in the collection
			///</summary>
			///<returns>True if there was another item in the collection, otherwise false</returns>
			public bool MoveNext()
			{
				return this.wrapped.MoveNext();
			}
			///<summary>
			/// Reset the collection position
			///</summary>
			public void Reset()
			{
				this.wrapped.Reset();
			}
		}
	}

}
