using System;
using System.Data;

#if !NETSTANDARD
using System.Data.OleDb;
#endif
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.DataObjects
{
	public class PnPXDbColumnDescriptor : PnPCollectionItem
	{
		internal DataRow m_row;
		internal PnPXDbColumnDescriptor(string name, DataRow value)
			: base(name)
		{
			this.m_row = value;
		}
		internal Type DataType
		{
			get{ return (Type)m_row["DataType"]; }
		}
	}
	public class PnPXDbColumnDescriptorCollection : PnPGenericNamedCollection<PnPXDbColumnDescriptor>
	{
		internal PnPXDbColumnDescriptorCollection()
		{}
	}

}
