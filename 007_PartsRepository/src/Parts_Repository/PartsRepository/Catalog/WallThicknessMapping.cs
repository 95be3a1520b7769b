/*
 * Wraps wall thickness mapping rows of a catalog database as typed entries, and provides a forward
 * cursor over a set of such rows. WallThicknessMapEntry reads and writes straight through to its
 * PnPRow, so any change lands in the row it wraps. WallThicknessMappingResults copies the rows it
 * is given and hands them out one entry at a time through Next.
 */
using System;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Catalog
{
	public class WallThicknessMapEntry 
	{
		public const string WallThickness = "WallThickness";
		public const string LengthUnit = "LengthUnit";

        private PnPRow m_row;

        internal WallThicknessMapEntry(PnPRow r)
        {
            m_row = r;
        }

		public int Id
		{
			get
			{
				return m_row.RowId;
			}
        }

		/// <summary>
		/// Each get builds a new NominalDiameter from the row, and the setter writes the value's
		/// fields back into the row through ToPnPRow.
		/// </summary>
		public NominalDiameter NominalDiameter
		{
			get
			{
				return new NominalDiameter(m_row);
			}
			set
			{
				value.ToPnPRow(m_row);
			}
		}

		public double Thickness
		{
			get
			{
				if (m_row.IsNull(WallThickness))
				{
					throw new PartRepositoryException(ErrorStatus.NoWallThicknessDefined);
				}

				return (double)m_row[WallThickness];
			}
			set
			{
				m_row[WallThickness] = value;
			}
		}

		public string ThicknessUnit
		{
			get
			{
				if (m_row.IsNull(LengthUnit))
				{
					throw new PartRepositoryException(ErrorStatus.NoWallThicknessDefined);
				}
				return (string)m_row[LengthUnit];
			}
			set
			{
				m_row[LengthUnit] = value;
			}
		}

		/// <summary>
		/// Routes NominalDiameter to the typed property and rejects reads of NominalUnit with an
		/// exception. Any other null column returns DBNull.Value instead of throwing.
		/// </summary>
		public object this[string name]
		{
			get
			{
				if (PnPDatabase.CompareIdentifiers(name, "NominalDiameter") == 0)
				{
					return this.NominalDiameter;
				}
				else if (PnPDatabase.CompareIdentifiers(name, "NominalUnit") == 0)
				{
					throw new PartRepositoryException(ErrorStatus.InvalidWallThicknessEntryPropertyName);
				}
				else
				{
					if (m_row.IsNull(name))
					{
						return System.DBNull.Value;
					}
					else
					{
						return m_row[name];
					}
				}
			}
			set
			{
				if (PnPDatabase.CompareIdentifiers(name, "NominalDiameter") == 0)
				{
					try
					{
						this.NominalDiameter = (NominalDiameter)value;
					}
					catch
					{
						this.NominalDiameter = NominalDiameter.FromDisplayString(null, value.ToString());
					}
				}
				else
				{
					m_row[name] = value;
				}
			}
		}

		public void Delete()
		{
			Row.Delete();
		}

		internal PnPRow Row
		{
			get
			{
				return m_row;
			}
		}
	}

	public class WallThicknessMappingResults: IDisposable
	{
		private WallThicknessMappingTable m_mtab;
		private System.Collections.Generic.LinkedList<PnPRow> m_rows;
        private System.Collections.Generic.LinkedListNode<PnPRow> m_pos;

		internal WallThicknessMappingResults(WallThicknessMappingTable mtab, PnPRow[] rows)
		{
            m_rows = new System.Collections.Generic.LinkedList<PnPRow>();
			foreach(PnPRow r in rows)
			{
				m_rows.AddLast(r);
			}
			m_pos = null;
			m_mtab = mtab;
		}

		public void Dispose()
		{
			m_rows = null;
		}

		public WallThicknessMappingTable MappingTable
		{
			get
			{
				return m_mtab;
			}
		}

		/// <summary>
		/// Moves the cursor one node on, starting at the first node when none is current, and skips
		/// null rows. At the end it returns null and leaves the cursor unset, so a further call
		/// starts again from the first row.
		/// </summary>
		public WallThicknessMapEntry Next()
		{
			PnPDatabase db = MappingTable.Catalog.Database;
			while(true)
			{
				if (m_pos == null)
				{
					m_pos = m_rows.First;
				}
				else
				{
					m_pos = m_pos.Next;
				}

				if (m_pos == null)
				{
					break;
				}

                PnPRow r = m_pos.Value;
				if (r != null)
				{
					return new WallThicknessMapEntry(r);
				}
			}

			return null;
		}
	}
}
