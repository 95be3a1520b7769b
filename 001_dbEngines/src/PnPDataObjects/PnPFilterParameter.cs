using System;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// This class provides the information about 'host variables' that can occur in a filter expression.
	/// </summary>
	public class PnPFilterParameter: PnPCollectionItem
	{
		#region Instance Data

		/// <summary>
		/// The name starts empty, and the inherited Name is left unset until a PnPIdent is supplied
		/// through the other constructor or ParamName.
		/// </summary>
		private PnPIdent m_iname = new PnPIdent(string.Empty);
		private object m_value;
		private Type m_type;
		private int m_len;

		#endregion
		#region Constructors

		/// <summary>Constructor</summary>
		/// <remarks>Use this constructor when you know all about a filter parameter.</remarks>
		public PnPFilterParameter()
		{
			m_value = DBNull.Value;
			m_type = null;
			// -1 is the length until one is assigned.
			m_len = -1;
		}

		/// <summary>Constructor</summary>
		/// <remarks>This constructor is for partial description of a filter parameter.</remarks>
		/// <param name="ident">Name of the filter parameter.</param>
		public PnPFilterParameter(PnPIdent ident)
		{
			// Name mirrors ident.Body; the ParamName setter keeps the two in step.
			this.Name = ident.Body;
			m_iname = ident;
			m_value = DBNull.Value;
			m_len = -1;
		}

		#endregion
		#region Properties
		/// <summary>This Property gets/sets the type of filter parameter.</summary>
		public Type ParamType
		{
			get {return m_type;}
			set {m_type = value;}
		}

		/// <summary>This Property gets/sets the length of a string filter parameter.</summary>
		public int Length
		{
			get {return m_len;}
			set {m_len = value;}
		}

		/// <summary>This Property gets/sets the value of a filter parameter.</summary>
		public object Value
		{
			get
			{
				// A null value is stored as given but always read back as DBNull.Value.
				if(m_value == null)
				{
					return DBNull.Value;
				}
				return m_value;
			}
			set {m_value = value;}
		}

		/// <summary>This Property gets/sets the name of a filter parameter.</summary>
		public PnPIdent ParamName
		{
			get {return m_iname;}
			set
			{
				// A null ident throws here, before either field has changed.
				this.Name = value.Body;
				m_iname = value;
			}
		}

		#endregion
	}

	/// <summary>A container class for a collection of filter parameters.</summary>
	public class PnPFilterParametersCollection: PnPGenericNamedCollection<PnPFilterParameter>
	{ 
		// !\cond INTERNAL
		// 
		internal PnPFilterParametersCollection()
		{
		}
		// !\endcond
	}
}
