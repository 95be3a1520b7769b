/*
 * Carries one object property read or write between PnPProjectExecutionContext and the project's
 * handlers. It holds the row, category and property to look up, whether the call is a get or a
 * set, and the value. It also holds a Processed flag that a handler sets once it has supplied the
 * value.
 */
using System;

namespace Autodesk.ProcessPower.ProjectManager
{
	public class PnPObjectPropertyEventArgs
	{
		private Project m_project;
		private int m_rowid;
		private string m_category;
		private string m_property;
		private bool m_processed;
		private PnPObjectPropertyEventType m_type;
		private object m_value;

		public PnPObjectPropertyEventArgs()
		{
			m_project = null ;
			// A row id of -1 marks no row; Value stays null until it is set.
			m_rowid = -1;
			m_category = string.Empty;
			m_property = string.Empty;
			m_processed = false ;
			m_type = PnPObjectPropertyEventType.GetValue;
		}

		public PnPObjectPropertyEventArgs(Project prj, int rowid, string cat, string prop, PnPObjectPropertyEventType t)
		{
			m_project = prj ;
			m_rowid = rowid;
			m_category = cat ;
			m_property = prop ;
			m_processed = false ;
			m_type = t; 
		}
		
		public PnPObjectPropertyEventType Type
		{
			get { return m_type; }
			set { m_type = value; }
		}
		
		public Project ProjectObject
		{
			get
			{
				return m_project;
			}
			set
			{
				m_project = value;
			}
		}

		/// <summary>
		/// Returns an empty string when no project or no data links manager is attached.
		/// </summary>
		public string DataLinksManagerName
		{
			get
			{
				if (m_project != null)
				{
                    if (m_project.DataLinksManager != null)
                    {
                        return m_project.DataLinksManager.Name;
                    }
				}
				return string.Empty ;
			}
		}

		public int RowId
		{
			get
			{
				return m_rowid ;
			}
			set
			{
				m_rowid = value ;
			}
		}

		public string Category
		{
			get
			{
				return m_category ;
			}
			set
			{
				m_category = value ;
			}
		}

		public string Property
		{
			get
			{
				return m_property ;
			}
			set
			{
				m_property = value ;
			}
		}


		public object Value
		{
			get
			{
				return m_value;
			}
			set
			{
				m_value = value;
			}
		}

		/// <summary>
		/// For GetValue, PnPProjectExecutionContext returns Value only when this is true; for
		/// SetValue the flag is not read there.
		/// </summary>
		public bool Processed
		{
			get
			{
				return m_processed ;
			}
			set
			{
				m_processed = value ;
			}
		}
	}
}
