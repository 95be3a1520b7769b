/*
 * Keeps named items both in insertion order and in a case-insensitive name lookup, so they can be
 * reached by index or by name. Each add and remove updates the list and the map together and sets
 * or clears the item's Owner. Enumeration uses the position-based enumerator, which reads back
 * through the integer indexer and Count.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
    [Serializable]
    public class PnPGenericNamedCollection< T >
        : ICollection< T >
        , PnPAbstractCollection< T >
        where T : PnPCollectionItem
    {
        protected ArrayList m_items;
        protected Dictionary< string, T > m_itemmap;

        public PnPGenericNamedCollection()
        {
            m_items = new ArrayList();
            // Keys use invariant-culture, case-insensitive comparison, so "Pump" and "PUMP" count
            // as the same name.
            m_itemmap = new Dictionary<string, T>(StringComparer.InvariantCultureIgnoreCase);
        }

        public virtual void Add(T item)
        {
            // This check runs before either store changes, so a duplicate name throws and leaves
            // both the list and the map as they were.
            if (m_itemmap.ContainsKey( item.Name ))
            {
                throw new Exception("Name already exists");
            }
            m_items.Add(item);
            m_itemmap.Add(item.Name, item);
            item.Owner = this;
        }

        public virtual void Clear()
        {
            if (this.Count > 0)
            {
                while (this.Count > 0)
                {
                    // Clear goes through Remove so that each item's Owner is reset. It always
                    // takes index 0 because every removal shifts the remaining items down.
                    this.Remove(this[0]);
                }
            }
        }

        public virtual void Refresh()
        {
            // Empties both stores directly and does not reset any item's Owner, unlike Clear.
            m_items.Clear();
            m_itemmap.Clear();
        }

        public virtual bool Contains(T item)
        {
            // Matches by the list's Equals check, not by name.
            return m_items.Contains(item);
        }

        public bool Contains(string name)
        {
            return m_itemmap.ContainsKey(name);
        }

        public virtual void CopyTo(T[] arr, int startAt)
        {
            if (arr == null)
            {
                throw new ArgumentNullException();
            }
            if (startAt < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            // For example, with Count 3 and startAt 2, the array needs a length of at least 5 and
            // slots 2 to 4 are filled. startAt must also be below the length, so an empty
            // collection with startAt equal to the length still throws.
            if ((arr.Rank == 1) && (startAt < arr.Length) && ((this.Count + startAt) <= arr.Length))
            {
                int index = 0;
                if (index < this.Count)
                {
                    do
                    {
                        arr[index + startAt] = this[index];
                        index++;
                    }
                    while (index < this.Count);
                }
            }
            else
            {
                throw new ArgumentException();
            }
        }

        public virtual int Count
        {
            get
            {
                return this.m_items.Count;
            }
        }

        public virtual bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public virtual bool Remove(T item)
        {
            if (!this.Contains(item))
            {
                return false;
            }
            m_items.Remove(item);
            m_itemmap.Remove(item.Name);
            item.Owner = null;
            return true;
        }

        public virtual bool Remove(string name)
        {
            if (!m_itemmap.ContainsKey(name))
            {
                return false;
            }
            // Because the lookup ignores case, the item's stored Name may differ in case from the
            // argument, and the map removal uses that stored Name.
            T item = this[name];
            m_items.Remove(item);
            m_itemmap.Remove(item.Name);
            item.Owner = null;
            return true;
        }

        public virtual T this[int index]
        {
            get
            {
                return (T)m_items[index];
            }
        }

        public virtual T this[ string name ] 
        { 
            get 
            { 
                return m_itemmap[ name ]; 
            } 
        }

        public virtual IEnumerator< T > GetEnumerator()
        {
            return new PnPGenericEnumerator<T, PnPGenericNamedCollection<T>>(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
