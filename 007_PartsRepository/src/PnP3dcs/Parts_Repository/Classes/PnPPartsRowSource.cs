/*
 * Exposes the parts of one part type as rows of a generic data view. PartsRowSource builds its
 * column list once, in its constructor. The list holds the part table's properties plus a copy of
 * the port properties for each of nPorts ports, and a case-insensitive map links each column name
 * to a PropertyDesc. Select runs the repository query and wraps each part in a PartViewRow. That
 * row's indexers look up the PropertyDesc through the view's row source and read or write the part
 * or one of its ports directly. Rows cannot be added or removed through this source, and edits go
 * straight to the Part objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository
{
	/// <summary>
	/// Maps one view column to its source. PortId is -1 for a part property or a zero-based port
	/// index, BoundName is the column name on the part or port, and Name is the view column name;
	/// for example, S2.X has BoundName X and PortId 1.
	/// </summary>
	internal class PropertyDesc
    {
        internal string Name;
        internal KeyValuePair<PnPTable, PnPColumn> P;
        internal int PortId;
        internal string BoundName;
        internal PropertyDesc(string name, KeyValuePair<PnPTable, PnPColumn> p, int portId, string boundName)
        {
            Name = name;
            P = p;
            PortId = portId;
            BoundName = boundName;
        }
    }

    internal class PartsRowSource : PnPRowSource
    {
        PartsRepository m_repository;
        string m_parttype;
        string m_filter;
        string m_portfilter;
        StringCollection m_partprops;
        StringCollection m_portprops;
        List<PnPSortItem> m_orderby;
        int m_nPorts;
        PartQueryResults m_res;
        List<KeyValuePair<PnPTable, PnPColumn>> m_descList;
        /// <summary>
        /// Keyed by view column name with current-culture case-insensitive comparison, so S1.x and
        /// S1.X find the same entry.
        /// </summary>
        Dictionary<string, PropertyDesc> m_pnames;

        public PartsRowSource(PartsRepository rep, string parttype, StringCollection partprops, StringCollection portprops, string filter, string portfilter, List<PnPSortItem> orderby, int nPorts)
		{
			m_repository = rep;
			m_parttype = parttype;
			m_partprops = partprops;
			m_portprops = portprops;
			m_nPorts = nPorts;
			m_filter = filter;
			m_portfilter = portfilter;
			m_orderby = orderby;
			m_res = null;
            m_pnames = new Dictionary<string, PropertyDesc>(StringComparer.CurrentCultureIgnoreCase);
            m_descList = null;
			// Describe must run here, because GetPropertyDesc by index reads m_descList directly
			// and would fail if the list had not been built.
			this.Describe();
		}
        
        public virtual void Dispose()
		{
            if (m_res != null)
			{
				m_res.Dispose();
			}
        }

        /// <summary>
        /// Builds the column list on the first call and returns the cached list afterwards, so
        /// later changes to the property collections are not seen. A null property collection means
        /// every property of that kind is included, and duplicate names within a collection are
        /// collapsed.
        /// </summary>
        public override List<KeyValuePair<PnPTable, PnPColumn>> Describe()
        {
            if (m_descList == null)
            {
                Dictionary<string, bool> wantedpartprops = null;
                Dictionary<string, bool> wantedportprops = null;

                if (m_partprops != null)
                {
                    wantedpartprops = new Dictionary<string, bool>(System.StringComparer.CurrentCultureIgnoreCase);
                    foreach(string pp in m_partprops)
                    {
                        if (!wantedpartprops.ContainsKey(pp))
                        {
                            wantedpartprops.Add(pp, false);
                        }
                    }
                }
                if (m_portprops != null)
                {
                    wantedportprops = new Dictionary<string, bool>(System.StringComparer.CurrentCultureIgnoreCase);
                    foreach (string pp in m_portprops)
                    {
                        if (!wantedportprops.ContainsKey(pp))
                        {
                            wantedportprops.Add(pp, false);
                        }
                    }
                }

                List<KeyValuePair<PnPTable, PnPColumn>> descList = new List<KeyValuePair<PnPTable, PnPColumn>>();
                m_pnames.Clear();

                PnPTable t = m_repository.GetPartTable(m_parttype);
                StringCollection ppropNames = m_repository.GetPartPropertyNames(m_parttype, false);
                // Adds the id column at the front when the property list lacks it. It still
                // appears only if no part property filter is given or the filter names it.
                if (!ppropNames.Contains(PnPDatabase.PnPID))
                {
                    ppropNames.Insert(0, PnPDatabase.PnPID);
                }
                foreach (string pn in ppropNames)
                {
                    if (wantedpartprops == null || wantedpartprops.ContainsKey(pn))
                    {
                        m_repository.GetPartProperty(m_parttype, pn, false); // don't copy
                        PnPColumn pc = t.AllColumns[pn];
                        if (PnPDatabase.CompareIdentifiers(pc.Name, "NominalDiameter") == 0)
                        {
                            // The part's nominal diameter is shown as the size string built in
                            // PartViewRow, so the column is redeclared as a string of up to 256
                            // characters.
                            pc = new PnPColumn("NominalDiameter", typeof(string), 256);
                        }
                        KeyValuePair<PnPTable, PnPColumn> p = new KeyValuePair<PnPTable, PnPColumn>(t, pc);
                        descList.Add(p);
                        m_pnames.Add(pc.Name, new PropertyDesc(pc.Name, p, -1, pc.Name));
                    }
                }
                PnPTable portTable = m_repository.GetPortTable();
                StringCollection pportNames = m_repository.GetPortPropertyNames(m_parttype);
                // Port columns repeat once per port and are named S followed by the one-based port
                // number. With nPorts 2 and port property X this adds S1.X with PortId 0 and S2.X
                // with PortId 1. With nPorts 0 no port columns are added.
                for (int i = 0; i < m_nPorts; i++)
                {
                    foreach (string pn in pportNames)
                    {
                        if (wantedportprops == null || wantedportprops.ContainsKey(pn))
                        {
                            PnPColumn column = portTable.AllColumns[pn];
                            string csname = string.Empty;
                            csname = string.Format("S{0}.{1}", i + 1, column.Name);
                            PnPColumn csc;
                            if (PnPDatabase.CompareIdentifiers(column.Name, "NominalDiameter") == 0)
                            {
                                // Port nominal diameters stay typed, because the row getter
                                // returns the port's NominalDiameter object rather than a size
                                // string.
                                csc = new PnPColumn(csname, typeof(NominalDiameter), -1);
                            }
                            else
                            {
                                csc = column.CloneWithNewName(csname);
                            }
                            KeyValuePair<PnPTable, PnPColumn> p = new KeyValuePair<PnPTable, PnPColumn>(t, csc);
                            descList.Add(p);
                            m_pnames.Add(csc.Name, new PropertyDesc(csc.Name, p, i, column.Name));
                        }
                    }
                }

                m_descList = descList;
            }
            return m_descList;
        }

        /// <summary>
        /// Wraps each described column in a property descriptor in the same order as Describe, so
        /// descriptor positions match the integer indexes that PartViewRow resolves through
        /// GetPropertyDesc.
        /// </summary>
        public override ArrayList DescribeColumns()
        {
            List<KeyValuePair<PnPTable, PnPColumn>> l = Describe();

            ArrayList retVal = new ArrayList();
            foreach (KeyValuePair<PnPTable, PnPColumn> v in l)
            {
                retVal.Add(PnPViewPropertyDescriptor.Create(v.Value));
            }
            return retVal;
        }

        public override PnPQualifiedName Name
        {
            get { return new PnPQualifiedName(); }
        }

        public override bool AllowNew
        {
            get { return false; }
        }

        public override bool AllowEdit
        {
            get { return true; }
        }

        public override bool AllowRemove
        {
            get { return false; }
        }

        public override PnPRowView NewRow()
        {
            return null;
        }

        /// <summary>
        /// The query uses the part filter, port filter and sort order fixed at construction,
        /// together with the given row ids. Previous results are disposed first, and the new
        /// results stay in m_res until the next Select or Dispose. A null result gives an empty
        /// array.
        /// </summary>
        public override PnPRowView[] Select(string filter, PnPRowIdArray rowids)
        {
            if (m_res != null)
            {
                m_res.Dispose();
            }
            PartQueryResults res = m_repository.SelectParts(m_parttype, m_filter, m_portfilter, rowids, m_orderby);

            List<PnPRowView> rows = new List<PnPRowView>();
            if (res != null)
            {
                while (true)
                {
                    // A null part ends the loop once the results are exhausted.
                    Part part = res.NextPart();
                    if (part == null)
                        break;
                    rows.Add(new PartViewRow(part, DataView));
                }
            }
            m_res = res;
            return rows.ToArray();
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that Describe did not produce.
        /// </summary>
        internal PropertyDesc GetPropertyDesc(string name)
        {
            return m_pnames[name];
        }

        /// <summary>
        /// Goes through the name so that the index path and the name path share one PropertyDesc.
        /// </summary>
        internal PropertyDesc GetPropertyDesc(int idx)
        {
            KeyValuePair<PnPTable, PnPColumn> p = m_descList[idx];
            return GetPropertyDesc(p.Value.Name);
        }
    }

    internal class PartViewRow: PnPRowView
    {
        Part m_part;
        
		internal PartViewRow(Part part, PnPDataView view): base(view)
		{
            m_part = part;
        }

        /// <summary>
        /// The edit hooks do nothing because the indexer setters write straight to the part or
        /// port.
        /// </summary>
        public override void BeginEdit()
        {
            // do nothing
        }

        public override void CancelEdit()
        {
            // do nothing
        }

        public override void EndEdit()
        {
            // do nothing
        }

        internal string MakeSizeString()
        {
            return m_part.Repository.MakeSizeString(m_part);
        }
        /// <summary>
        /// Reads or writes by descriptor. A PortId of -1 selects the part, where the repository
        /// computes nominal diameter, TOP, BOP and PipeBendGroup table columns instead of reading
        /// them from the part. A port index below the part's port count selects that port. A port
        /// the part does not have reads as DBNull.Value and ignores writes.
        /// </summary>
        internal object this[PropertyDesc dsc]
        {
            get
            {
                if (dsc.PortId == -1)
                {
                    // it is part property

                    if (PnPDatabase.CompareIdentifiers(dsc.BoundName, "NominalDiameter") == 0)
                    {
                        // Matches the string column type declared in Describe.
                        return MakeSizeString();
                    }

                    if (PnPDatabase.CompareIdentifiers(dsc.BoundName, "TOP") == 0)
                    {
                        return m_part.Repository.CalculateTOPValue(m_part);
                    }

                    if (PnPDatabase.CompareIdentifiers(dsc.BoundName, "BOP") == 0)
                    {
                        return m_part.Repository.CalculateBOPValue(m_part);
                    }

                    if (dsc.P.Key != null && PnPDatabase.CompareIdentifiers(dsc.P.Key.Name, "PipeBendGroup") == 0)
                    {
                        return m_part.Repository.CalculateBendGroupColumnValue(m_part, dsc.BoundName);
                    }

                    return m_part[dsc.BoundName];
                }
                else if (dsc.PortId < m_part.Ports.Count)
                {
                    Port po = m_part.Ports[dsc.PortId];
                    // it is port property
                    if (PnPDatabase.CompareIdentifiers(dsc.BoundName, "NominalDiameter") == 0)
                    {
                        return po.NominalDiameter;
                    }
                    else
                    {
                        return po[dsc.BoundName];
                    }
                }

                return DBNull.Value;
            }

            set
            {
                if (dsc.PortId == -1)
                {
                    // Writes to the part's nominal diameter column are ignored, since that column
                    // is exposed only as a computed size string.
                    if (PnPDatabase.CompareIdentifiers(dsc.BoundName, "NominalDiameter") != 0)
                    {
                        if (dsc.P.Key != null && PnPDatabase.CompareIdentifiers(dsc.P.Key.Name, "PipeBendGroup") == 0)
                        {
                            m_part.Repository.SetBendGroupColumnValue(m_part, dsc.BoundName, value);
                            return;
                        }
                        // it is part property
                        m_part[dsc.BoundName] = value;
                    }
                }
                else if (dsc.PortId < m_part.Ports.Count)
                {
                    Port po = m_part.Ports[dsc.PortId];
                    // it is port property
                    if (PnPDatabase.CompareIdentifiers(dsc.BoundName, "NominalDiameter") == 0)
                    {
                        // The value must already be a NominalDiameter, otherwise the cast throws.
                        po.NominalDiameter = (NominalDiameter)value;
                    }
                    else
                    {
                        po[dsc.BoundName] = value;
                    }
                }
            }
        }

        public override object this[string name]
        {
            get 
            {
                // Resolves names through the view's row source. A view backed by another kind of
                // source reads DBNull.Value and ignores writes.
                PartsRowSource rowsrc = DataView.RowSource as PartsRowSource;
                if (rowsrc == null)
                {
                    return DBNull.Value;
                }

                PropertyDesc dsc = rowsrc.GetPropertyDesc(name);
                return this[dsc];
            }
            set
            {
                PartsRowSource rowsrc = DataView.RowSource as PartsRowSource;
                if (rowsrc == null)
                {
                    return;
                }

                PropertyDesc dsc = rowsrc.GetPropertyDesc(name);
                this[dsc] = value;
            }
        }

        public override object this[int idx]
        {
            get 
            {
                PartsRowSource rowsrc = DataView.RowSource as PartsRowSource;
                if (rowsrc == null)
                {
                    return DBNull.Value;
                }

                PropertyDesc dsc = rowsrc.GetPropertyDesc(idx);
                return this[dsc];
            }
            set 
            {
                PartsRowSource rowsrc = DataView.RowSource as PartsRowSource;
                if (rowsrc == null)
                {
                    return;
                }

                PropertyDesc dsc = rowsrc.GetPropertyDesc(idx);
                this[dsc] = value;
            }
        }

        public override void Delete()
        {
            // do nothing
        }

        /// <summary>
        /// A column counts as null only when the indexer returns DBNull.Value itself, so a plain
        /// null reference does not count.
        /// </summary>
        public override bool IsNull(int colindex)
        {
            return this[colindex] == DBNull.Value;
        }

        public override bool IsNull(string colname)
        {
            return this[colname] == DBNull.Value;
        }

        public override int RowId
        {
            get { return m_part.PartId; }
        }

        public override string ClassName
        {
            get { return m_part.PartType; }
        }

        /// <summary>
        /// Rows are equal when the other row is exactly a PartViewRow, not a subclass, and wraps
        /// the same part id.
        /// </summary>
        public override bool IsEqual(PnPRowView other)
        {
            if (other.GetType() != typeof(PartViewRow))
            {
                return false;
            }
            return other.RowId == RowId;
        }

        public override bool IsPersistent()
        {
            return true;
        }
    }
}
