using System;
using System.Collections;
using System.Runtime.Serialization;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
	/// <summary>
	/// Operation codes of alias name changes.
	/// </summary>
	public static class AliasNameOperationID
	{
		public const short Added = 2;
		public const short Removed = 3;
		public const short Modified = 4;
	}

	public class PipeSpecOperationOccurredEventArgs : RepositoryOperationOccurredEventArgs
	{
		internal PipeSpecOperationOccurredEventArgs(short opcode, byte[] buffer, object obj)
			: base(opcode, buffer, obj)
		{
		}
	}

	/// <summary>
	/// Serializes a specification operation (alias name changes) so that it can be reverted.
	/// </summary>
	[Serializable]
	class SpecOperationSerializer : RepositoryOperationSerializer
	{
		internal SpecOperationSerializer(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			m_info = info;
		}

		internal SpecOperationSerializer(short opcode, object obj)
			: base(opcode, obj)
		{
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			AliasName alias = m_object as AliasName;
			if (alias != null)
			{
				info.AddValue("$$N", alias.Name);
				info.AddValue("$$A", alias.Alias);
			}
		}

		public override void DBRevertOperations(SerializationInfo info, PartsRepository pr)
		{
			PipePartSpecification spec = pr as PipePartSpecification;
			string name = info.GetString("$$N");
			string alias = info.GetString("$$A");
			SpecSheetAliasNames names = spec.SpecSettings.AliasNames;
			bool eventFiring = spec.EnableEventFiring;
			spec.EnableEventFiring = false;
			try
			{
				if (m_opcode == AliasNameOperationID.Added)
					names.Remove(name);
				else if (m_opcode == AliasNameOperationID.Removed)
					names.AddNewAlias(new AliasName(name, alias));
				else if (m_opcode == AliasNameOperationID.Modified)
					names[name].Alias = alias;
			}
			finally
			{
				spec.EnableEventFiring = eventFiring;
			}
		}
	}

	/// <summary>
	/// Orders rows by their row id.
	/// </summary>
	public class RowIdComparer : IComparer
	{
		public static readonly RowIdComparer Default = new RowIdComparer();

		public int Compare(object x, object y)
		{
			return ((PnPRow)x).RowId.CompareTo(((PnPRow)y).RowId);
		}
	}
}
