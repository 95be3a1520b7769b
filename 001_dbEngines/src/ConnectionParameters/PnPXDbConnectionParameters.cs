using System;
using Autodesk.ProcessPower.Common;
#if !NETSTANDARD
using System.Data.OleDb;
#endif

namespace Autodesk.ProcessPower.DataObjects
{
	[Serializable]
	public class PnPXDbConnectionParameter : PnPCollectionItem
	{
		public string m_value;
#pragma warning disable IDE0290 // Use primary constructor
		public PnPXDbConnectionParameter()
#pragma warning restore IDE0290 // Use primary constructor
		{
			m_value = string.Empty;
		}
		public PnPXDbConnectionParameter(
	
			string name,
			string value
			)
			: base(name)
		{
			this.m_value = value;

		}

		public string Value
		{
			get { return m_value; }
			set { m_value = value; }
		}

	}
	[Serializable]
	public class PnPXDbConnectionParameters : PnPGenericNamedCollection<PnPXDbConnectionParameter>
	{
#pragma warning disable IDE0290 // Use primary constructor
		public PnPXDbConnectionParameters()
#pragma warning restore IDE0290 // Use primary constructor
		{}
	}
}
