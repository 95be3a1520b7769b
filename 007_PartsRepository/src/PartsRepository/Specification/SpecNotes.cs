using System;
using System.IO;
using System.Xml.Serialization;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
	/// <summary>
	/// The notes of a specification, one per group.
	/// </summary>
	[Serializable]
	[XmlType("SpecNotes", IncludeInSchema = false)]
	public class SpecNotes : PnPGenericNamedCollection<GroupNote>, SpecificationPackagePart
	{
		static private XmlSerializer s_serializer;

		public SpecNotes()
		{
		}

		public SpecNotes(PipePartSpecification spec)
		{
		}

		internal void CopyFrom(SpecNotes other)
		{
			Clear();
			foreach (GroupNote note in other)
				Add(new GroupNote(note.Name, note.Note));
		}

		public void ToStream(Stream stream)
		{
			if (s_serializer == null)
				s_serializer = new XmlSerializer(typeof(SpecNotes));
			s_serializer.Serialize(stream, this);
		}

		public void FromStream(Stream stream)
		{
			if (s_serializer == null)
				s_serializer = new XmlSerializer(typeof(SpecNotes));
			CopyFrom((SpecNotes)s_serializer.Deserialize(stream));
		}
	}

	/// <summary>
	/// The note of one group (Name) of a specification.
	/// </summary>
	[Serializable]
	[XmlType("GroupNote", IncludeInSchema = false)]
	public class GroupNote : PnPCollectionItem
	{
		public string Note { get; set; }

		public GroupNote()
		{
		}

		public GroupNote(string group, string note) : base(group)
		{
			Note = note;
		}
	}
}
