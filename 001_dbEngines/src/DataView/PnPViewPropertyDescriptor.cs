/*
 * Extends PropertyDescriptor with Compare and AsDataColumn, which the view uses for sorting and
 * for building DataTable columns. It also provides a descriptor that wraps a PnPColumn. That
 * descriptor reads and writes a PnPRowView through its indexer by column name, and it delegates
 * type, read-only state and comparison to the wrapped column.
 */
using System;
using System.ComponentModel;
using System.Data;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.DataObjects
{
#region Property Descriptors
	public abstract class PnPPropertyDescriptor : PropertyDescriptor
	{
		/// <summary>
		/// Each subclass must order two cell values, which may be DBNull, and describe itself as a
		/// DataColumn.
		/// </summary>
		internal abstract int Compare(object v1, object v2);
		internal abstract DataColumn AsDataColumn();
		internal PnPPropertyDescriptor(string name, Attribute[] attrs) : base(name, attrs)
		{}
	}

	public class PnPViewPropertyDescriptor : PnPPropertyDescriptor
	{
		protected PnPColumn m_column;
		/// <summary>
		/// The attributes come from the column's type and are copied into the array the base
		/// constructor needs.
		/// </summary>
		public static PnPViewPropertyDescriptor Create(PnPColumn col)
		{
			AttributeCollection attrs = TypeDescriptor.GetAttributes(col.ColumnType);
			Attribute[] attr = new Attribute[attrs.Count];
			for (int i = 0; i < attrs.Count; i++)
			{
				attr[i] = attrs[i];
			}
			return new PnPViewPropertyDescriptor(col.Name, attr, col);
		}
		
		
		internal PnPViewPropertyDescriptor(string name, Attribute[] attrs, PnPColumn col) : base(name, attrs)
		{
			this.m_column = col;
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}
		public override void ResetValue(object component)
		{
		}

		public override bool ShouldSerializeValue(object component)
		{
			return false;
		}

		public override Type ComponentType
		{
			get { return typeof(PnPDataView); }
		}

		public override bool IsReadOnly
		{
			get { return this.m_column.IsReadOnly; }
		}

		public override Type PropertyType
		{
			get { return this.m_column.ColumnType; }
		}

		/// <summary>
		/// The write goes straight to the row indexer; this method does not consult IsReadOnly.
		/// </summary>
		public override void SetValue(object component, object value)
		{
			PnPRowView row = (PnPRowView)component;
			if (row != null)
			{
				row[m_column.Name] = value;
			}
		}

		public override object GetValue(object component)
		{
			PnPRowView row = (PnPRowView)component;
			// A null row or a database-null cell gives DBNull.Value.
			if (row == null || row.IsNull(m_column.Name))
			{
				return DBNull.Value;
			}
			return row[m_column.Name];
		}

		internal override int Compare(object x, object y)
		{
			return this.m_column.Compare(x, y);
		}

		internal PnPColumn GetPnPColumn()
		{
			return this.m_column;
		}
		internal override DataColumn AsDataColumn()
		{
			
				// The column is cloned first, so the DataColumn is built from the copy instead of
				// m_column. The ReadOnly flag is then taken from the descriptor.
				PnPColumn col = (PnPColumn)GetPnPColumn().Clone();
				DataColumn retval = col.AsDataColumn();
				retval.ReadOnly = this.IsReadOnly;  // columns are not readonly by default, but propertydescriptor can be readonly
				return retval;
			
		}
	}
#endregion
}
