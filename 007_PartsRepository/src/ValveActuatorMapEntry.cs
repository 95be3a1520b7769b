/*
 * Holds a valve body family id, an actuator size record id and the two nominal diameters NdFrom
 * and NdTo; all are set in the constructor and only read afterwards.
 */
using System;

namespace Autodesk.ProcessPower.PartsRepository
{
	public class ValveActuatorMapEntry
	{
		public ValveActuatorMapEntry(Guid valveFamilyId, Guid actuatorSizeRecordId, NominalDiameter ndFrom, NominalDiameter ndTo)
		{
			m_valveFamilyId = valveFamilyId;
			m_actuatorSizeRecordId = actuatorSizeRecordId;
			m_ndFrom = ndFrom;
			m_ndTo = ndTo;
		}

		public Guid ValveBodyFamilyId
		{
			get{return m_valveFamilyId;}
		}

		public Guid ActuatorSizeRecordId
		{
			get{return m_actuatorSizeRecordId;}
		}

		public NominalDiameter NdFrom
		{
			get{return m_ndFrom;}
		}

		public NominalDiameter NdTo
		{
			get{return m_ndTo;}
		}

		private Guid m_valveFamilyId;
		private Guid m_actuatorSizeRecordId;
		private NominalDiameter m_ndFrom;
		private NominalDiameter m_ndTo;
	}
}
