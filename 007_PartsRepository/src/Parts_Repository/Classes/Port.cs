/*
 * Exposes a part's ports as a collection and each port as a property container backed by a
 * database row. PortCollection is filled once when constructed: first the owner's principal port,
 * then one port for each port-to-port relationship found for the part's id. PortEnumerator walks
 * the collection by position through its integer indexer. Each Port holds either a row or only a
 * row id, and its Row property reloads the row from the repository database when it is missing or
 * detached. Writes that change size values call ClearSizeString for the owning part.
 */
using System;
using System.Collections.Specialized;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository
{
	public class PortCollection:System.Collections.Generic.ICollection<Port>
	{
		private Part m_owner;
		private System.Collections.ArrayList m_ports;
		
		/// <summary>
		/// When the owner has no principal port, the relationship lookup is skipped and the
		/// collection starts empty.
		/// </summary>
		internal PortCollection(Part owner)
		{
			m_owner = owner;
			m_ports = new System.Collections.ArrayList();

			// add principal port as the first port
			Port port = owner.GetPrincipalPort();
			if (port != null)
			{
				m_ports.Add(port);

				PnPRelationshipType rt = owner.Repository.GetPortPortRelationshipType();
				// The relationship query is keyed on the "Part" column with the owner's part id,
				// and each match's "Port" value builds one more port after the principal one.
				System.Collections.Generic.KeyValuePair<string, int> kv = new System.Collections.Generic.KeyValuePair<string, int>("Part", owner.PartId);
                PnPRelationship[] rels = rt.GetRelationships(kv);
				foreach (PnPRelationship rel in rels)
				{
                    m_ports.Add(new Port(owner, rel["Port"]));
				}
			}
		}

		public virtual int Count
		{
			get
			{
				return m_ports.Count;
            }
        }

		/// <summary>
		/// Rejects null with NullReferenceException and rejects a port whose name already exists,
		/// compared ordinally ignoring case, so "P1" and "p1" collide.
		/// </summary>
		public virtual void Add(Port item)
		{
			if (item == null)
			{
				throw new NullReferenceException();
			}

			if (Contains(item.Name))
			{
                throw new PartRepositoryException(ErrorStatus.PortAlreadyExist);
			}
			m_ports.Add(item);
		}

		public virtual bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public virtual bool Contains(Port item)
		{
			if (item == null)
			{
				throw new NullReferenceException();
			}

			return m_ports.Contains(item);
		}

		public bool Contains(string name)
		{
			foreach(Port p in m_ports)
			{
				if (string.Compare(p.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}
			}
			return false;
		}

		public virtual void Clear()
		{
			m_ports.Clear();
		}

		public virtual bool Remove(Port item)
		{
			// A null item throws NullReferenceException from Contains rather than returning false.
			if (Contains(item))
			{
				m_ports.Remove(item);
				return true;
			}
			return false;
		}

		public virtual bool Remove(string name)
		{
			// Removes the first port whose name matches ignoring case; returns false when no port
			// has that name.
			Port item = this[name];
			if (item == null)
			{
				return false;
			}
			return this.Remove(item);
		}

		public virtual System.Collections.Generic.IEnumerator<Port> GetEnumerator()
		{
			return (System.Collections.Generic.IEnumerator<Port>)(new PortEnumerator(this));
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return (System.Collections.IEnumerator)(this.GetEnumerator());
		}

        public virtual Port this[int index]
        {
            get
            {
                if (index < 0 || index >= m_ports.Count)
                {
                    throw new IndexOutOfRangeException();
                }

                return (Port)m_ports[index];
            }
        }

		public virtual Port this[string name]
		{
			get
			{
				foreach(Port p in m_ports)
				{
					if (string.Compare(p.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return p;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Example: with Count 3 and an array of length 5, startAt 2 fills slots 2 to 4, while
		/// startAt 3 gives 3+3 &gt; 5 and throws ArgumentException.
		/// </summary>
		public virtual void CopyTo(Port[] arr, int startAt)
		{
			if (arr == null)
			{
				throw new ArgumentNullException();
			}
			if (startAt < 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			// Because startAt must be below arr.Length, even an empty collection cannot be copied
			// to the position just past the array's end.
			if (arr.Rank !=1 || startAt >= arr.Length || this.Count+startAt > arr.Length)
			{
				throw new ArgumentException();
			}

			for(int i = 0; i < this.Count; i++)
			{
				arr[startAt+i] = this[i];
			}
		}

		public Part Owner
		{
			get{return m_owner;}
		}

		internal void AddPortRows()
		{
		}
	}

	/// <summary>
	/// Enumerates by index on each call, so ports added or removed during a loop change what later
	/// calls return.
	/// </summary>
	internal class PortEnumerator: System.Collections.Generic.IEnumerator<Port>
	{
		private PortCollection m_coll;
		private int m_pos;
		
		internal PortEnumerator(PortCollection coll)
		{
			m_coll = coll;
			// Starting at -1 makes Current throw until the first MoveNext.
			m_pos = -1;
		}

		public virtual void Dispose()
		{
		}

		public virtual Port Current
		{
			get
			{
				if (m_pos < 0 || m_pos >= m_coll.Count)
				{
					throw new System.InvalidOperationException();
				}

				return m_coll[m_pos];
			}
		}

		public virtual bool MoveNext()
		{
			// The position keeps growing past the end, so Current keeps throwing until Reset.
			m_pos ++;
			if (m_pos >= m_coll.Count)
			{
				return(false);
			}
			return true;
		}

		public virtual void Reset()
		{
			m_pos = -1;
		}

		Object System.Collections.IEnumerator.Current
		{
			get
			{
				return (object)Current;
			}
		}
	}

	public class Port: PropertyContainer
	{
		private Part m_part;
		private PnPRow m_Row;
		private int m_rowid;
		private string m_name;

		internal Port()
		{
			m_Row = null;
			m_rowid = -1;
			m_part = null;
			m_name = string.Empty;
		}

		/// <summary>
		/// Name has no setter, so this constructor is the only shown place that writes PortName.
		/// </summary>
		internal Port(Part part, PnPRow row, string name)
		{
			m_Row = row;
			m_rowid = row.RowId;
			m_part = part;

			// we can set and get name: only when created in the temporary memory
			m_Row["PortName"] = name;
		}

		internal Port(Part part, PnPRow row)
		{
			m_Row = row;
			m_rowid = row.RowId;
			m_part = part;
		}

		/// <summary>
		/// Stores only the id; the row is fetched from the database on the first Row access.
		/// </summary>
		internal Port(Part part, int rowId)
		{
			m_Row = null;
			m_rowid = rowId;
			m_part = part;
		}

		public Part Part
		{
			get
			{
				return m_part;
			}
		}

		public string Name
		{
			get
			{
				if (!Row.IsNull("PortName"))
				{
					return (string)Row["PortName"];
				}
				else
				{
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Counts the port property names defined for the part's type, not the columns present on
		/// the row.
		/// </summary>
		public int Count
		{
			get
			{
				PartDescriptor d = this.Part.Repository.GetPartDescriptor(m_part.PartType);
				return d.PortPropertyNames.Count;
			}
		}

		public StringCollection PropertyNames
		{
			get
			{
				PartDescriptor d = this.Part.Repository.GetPartDescriptor(m_part.PartType);
				return d.PortPropertyNames;
			}
		}

		public object this[string name]
		{
			get
			{
				// Any failure reading the row, including a missing column, surfaces as
				// InvalidPortPropertyName.
				try
				{
					return Row[name];
				}
				catch
				{
					throw new PartRepositoryException(ErrorStatus.InvalidPortPropertyName);
				}
			}
			set
			{
				try
				{
					// The value is written before the size check, so a failed write never reaches
					// ClearSizeString.
					Row[name] = value;
					if (PnPDatabase.CompareIdentifiers(name, "NominalDiameter") == 0 ||
						PnPDatabase.CompareIdentifiers(name, "NominalUnit") == 0)
					{
						if (this.Part != null && this.Part.Repository != null)
						{
							this.Part.Repository.ClearSizeString(this.Part.PartId);
						}
					}
				}
				catch(ArgumentException)
				{
					throw new PartRepositoryException(ErrorStatus.TypesMismatch);
				}
				catch(Exception)
				{
					throw new PartRepositoryException(ErrorStatus.InvalidPortPropertyName);
				}
			}
		}

		public object this[int idx]
		{
			get
			{
				PartDescriptor d = this.Part.Repository.GetPartDescriptor(m_part.PartType);

				if (idx < 0 || idx >= d.PortPropertyNames.Count)
				{
					throw new PartRepositoryException(ErrorStatus.InvalidPortPropertyIndex);
				}

				// The index selects a name from the part type's port property list, so order
				// follows the descriptor.
				return Row[d.PortPropertyNames[idx]];
			}
			set
			{
				PartDescriptor d = this.Part.Repository.GetPartDescriptor(m_part.PartType);

				if (idx < 0 || idx >= d.PortPropertyNames.Count)
				{
					throw new PartRepositoryException(ErrorStatus.InvalidPortPropertyIndex);
				}

				try
				{
					Row[d.PortPropertyNames[idx]] = value;
				}
				catch(ArgumentException)
				{
					throw new PartRepositoryException(ErrorStatus.TypesMismatch);
				}
			}
		}

		public PartProperty GetPropertyDesc(string name)
		{
			if (m_part == null)
			{
				return null;
			}

			return m_part.GetPortProperty(name);
		}

		public bool IsPrincipalPort
		{
			get
			{
				// The principal port is the one whose row id equals the part id.
				return Row.RowId == this.Part.PartId;
			}
		}

		public NominalDiameter NominalDiameter
		{
			get
			{
				// Returns an empty NominalDiameter when there is no row or the NominalDiameter
				// column is null.
				PnPRow nomDia = Row;
				if (nomDia != null && !nomDia.IsNull("NominalDiameter"))
				{
					return new NominalDiameter(Row);
				}

				return new NominalDiameter();
			}
			set
			{
				PnPRow nomDia = Row;
				// When there is no row, the value is dropped and ClearSizeString is not called.
				if (nomDia != null)
				{
					value.ToPnPRow(nomDia);
					if (this.Part != null && this.Part.Repository != null)
					{
						this.Part.Repository.ClearSizeString(this.Part.PartId);
					}
				}
			}
		}

        public string EndCondition
        {
            get
            {
                PnPRow epRow = Row;
                if(epRow != null && !epRow.IsNull("EndType"))
                {
                    return (string)epRow["EndType"];
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                PnPRow epRow = Row;
                if (epRow != null)
                {
                    epRow["EndType"] = value;
                }
            }
        }

		internal PnPRow Row
		{
			get
			{
				// A row is reloaded when none is held or it was detached from its table, but only
				// if an id is known; with id -1 the getter returns null.
				if (m_Row == null || m_Row.RowState == System.Data.DataRowState.Detached)
				{
					if (m_rowid != -1)
					{
						m_Row = m_part.Repository.Database.GetRow(m_rowid);
						if (m_Row == null)
						{
							// An id with no matching row in the database throws PartNotExist.
							throw new PartRepositoryException(ErrorStatus.PartNotExist);
						}
					}
				}

				return m_Row;
			}
			set
			{
				m_Row = value;

                if (m_Row != null)
                {
                    // Setting null keeps the old id, so the next read reloads that same row.
                    m_rowid = m_Row.RowId;
                }
            }
        }

		public int PortId
		{
			get
			{
				// Returns the stored id without touching the row, so it works for ports not yet
				// loaded.
				return m_rowid;
			}
            internal set
            {
                m_rowid = value;
            }
        }

		public Units LinearUnit
		{
			get
			{
				return Part.GetLinearUnit(this);
			}
			set
			{
				Part.SetLinearUnit(this, value);
			}
		}

		public bool NeedUnitScale(Units toUnit, out double scale)
		{
			// The scale from the port's linear unit to toUnit is compared exactly with 1.0, so any
			// other value, even 0.9999, reports that scaling is needed.
			scale = NominalDiameter.GetScale(LinearUnit, toUnit);
			return scale != 1.0;
		}
	}
}
