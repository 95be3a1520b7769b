using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections.Specialized;
using Autodesk.ProcessPower.Common;
#if !NETSTANDARD
using System.Data.OleDb;
#endif

namespace Autodesk.ProcessPower.DataObjects
{
	public sealed class PnPTables : PnPIndexedCollection<PnPTable>, ICollection<PnPTable>, IEnumerable<PnPTable>, IEnumerable, IDisposable
	{
		private PnPDatabase m_db;
		private ArrayList m_tables;
		private Dictionary<string, PnPTable> m_tabmap;

		internal PnPTables(PnPDatabase db)
		{
			this.m_db = db;
			m_tables = new ArrayList();
			m_tabmap = new Dictionary<string, PnPTable>(StringComparer.OrdinalIgnoreCase);
		}

		public void Dispose()
		{
			if (m_tables != null)
			{
				foreach (PnPTable tab in m_tables)
				{
					tab.Dispose();
				}
				m_tables = null;
			}
			GC.SuppressFinalize(this);
		}

		public PnPDatabase Database
		{
			get
			{
				return this.m_db;
			}
		}
		internal void Initialize(bool bClear, bool bSynching)
		{
			if (bClear)
			{
				m_tables.Clear();
				m_tabmap.Clear();
			}
			DataTable tablestab = m_db.GetDataTable(PnPInformationSchema.TABLES);
			StringCollection tabnames = this.Database.GetPrincipalBaseTables(tablestab);
			this.InitializeTables(tabnames, bSynching);
		}
		internal void InitializeTables(StringCollection tabnames, bool bSynching)
		{
			DataTable tablestab = this.Database.GetDataTable(PnPInformationSchema.TABLES);
			foreach (string tabname in tabnames)
			{
				DataRow tablerow = tablestab.Rows.Find(tabname);
				DataTable phystab = m_db.GetDataTable((string)tablerow[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME]);
				// Setup the Table node
				string localname = (string)tablerow[PnPInformationSchema.TABLES_TABLE.TABLENAME];
				PnPTable tableObject = null;
				if (this.Contains(localname))
				{
					tableObject = this[localname];
					tableObject.Columns.Initialize(bSynching);
				}
				else
				{
					tableObject = new PnPTable(this.Database, phystab, tablerow);
					m_tables.Add(tableObject);
					m_tabmap.Add(tableObject.Name, tableObject);
					if (bSynching && Database != null)
					{
						Database.OnSchemaChanged(new PnPSchemaChangedEventArgs(PnPDatabaseAction.TableAdded, tableObject));
					}
				}
				// Do derived tables
				StringCollection derivedtabnames = this.Database.GetDerivedTables(tablestab, localname);
				InitializeTables(derivedtabnames, bSynching);
			}
		}
		#region ICollection Members

		public int Count
		{
			get
			{
				return m_tables.Count;
			}
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public void Add(PnPTable item)
		{
			this.Database.CreateTable(item);
			this.AddItem(item);
		}
		internal void AddItem(PnPTable item)
		{
			m_tables.Add(item);
			m_tabmap.Add(item.Name, item);
		}
		public void Clear()
		{
			throw new NotSupportedException("Not supported by the Tables collection");
		}

		public bool Contains(PnPTable item)
		{
			return this.Contains(item.Name);
		}
		public bool Contains(string tabname)
		{
			return m_tabmap.ContainsKey(tabname);
		}


		public void CopyTo(PnPTable[] arr, int startAt)
		{
			if (arr == null)
			{
				throw new System.ArgumentNullException();
			}
			if (startAt < 0)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			if (arr.Rank != 1 || startAt >= arr.Length || this.Count + startAt > arr.Length)
			{
				throw new System.ArgumentException();
			}
			for (int i = 0; i < this.Count; ++i)
			{
				arr[startAt + i] = this[i];
			}
		}

		public bool Remove(PnPTable item)
		{
			this.Database.DropTable(item, false);
			return this.RemoveItem(item);
		}

		public bool Remove(string tabname)
		{
			PnPTable tab = this[tabname];
			return this.Remove(tab);
		}
		internal bool RemoveItem(PnPTable item)
		{
			if (m_tabmap.ContainsKey(item.Name)) // this covers cases where table is not from this database
			{
				m_tabmap.Remove(item.Name);
			}
			m_tables.Remove(item);
			return true;
		}
		#endregion

		#region IEnumerable<PnPTable> Members

		public IEnumerator<PnPTable> GetEnumerator()
		{
			return new PnPEnumerator<PnPTable, PnPTables>(this);
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return (this.GetEnumerator());
		}
		#endregion
		#region indexers
		public PnPTable this[int idx]
		{
			get
			{
				if (idx < 0 || idx >= m_tables.Count)
				{
					throw new IndexOutOfRangeException();
				}
				return (PnPTable)m_tables[idx];
				
			}
		}

		public PnPTable this[string name]
		{
			get
			{
				PnPTable retval = null;
				if (m_tabmap.TryGetValue(name, out retval))
				{
					return retval;
				}
				throw PnPException.Create(PnPCompletionStatus.TableDoesNotExist, name,null);
			}
		}
		#endregion

		internal void Disconnecting()
		{
			foreach (PnPTable tab in this)
			{
				tab.Disconnecting();
			}
		}
	}
}
