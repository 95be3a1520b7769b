/*
 * Holds the two strings that describe a valve sub-type, its body type and alignment, as settable
 * properties.
 */
namespace Autodesk.ProcessPower.PartsRepository
{
	public class ValveSubTypeInfo
	{
		string m_strValveBodyType;
		string m_strValveAlignment;

		public string ValveBodyType
		{
			get{return m_strValveBodyType;}
			set{m_strValveBodyType = value;}
		}

		public string ValveAlignment
		{
			get{return m_strValveAlignment;}
			set{m_strValveAlignment = value;}
		}

		public ValveSubTypeInfo( string strValveBodyType, string strValveAlignment)
		{
			m_strValveBodyType = strValveBodyType;
			m_strValveAlignment = strValveAlignment;
		}
	}
}
