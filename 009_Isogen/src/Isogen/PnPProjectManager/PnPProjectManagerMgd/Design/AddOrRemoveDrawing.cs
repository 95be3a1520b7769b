/*
 * Event data for adding or removing a drawing: an id string, a project type and a flag. All three
 * are set once in the constructor and exposed both as public readonly fields and as read-only
 * properties.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	public class AddOrRemoveDrawingEventArgs
	{
		public readonly string m_GuId ;
		public readonly string m_ProjectType ;
		public readonly bool m_AddDwg ;

		public AddOrRemoveDrawingEventArgs(string sGuId , string sProjType , bool bAddDwg )
		{
			m_GuId = sGuId ;
			m_ProjectType = sProjType ;
			m_AddDwg = bAddDwg ;
		}

		public string GuId
		{
			get { return m_GuId; }
		}

		public string ProjectType
		{
			get { return m_ProjectType; }
		}

		public bool AddDwgFlag
		{
			get { return m_AddDwg; }
		}
	}
}
