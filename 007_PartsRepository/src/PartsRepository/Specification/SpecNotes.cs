/*
 * Keeps a specification's notes as a named collection of GroupNote items and reports each add,
 * remove and note edit to the owning PipePartSpecification through FireNotesOperationOccurred with
 * the NotesOperationID codes. A collection built without a specification reports nothing. The
 * notes are written to a stream as XML and read back from one, and reading replaces the whole
 * content.
 */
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
		/// <summary>
		/// Created on the first stream call and shared by every instance.
		/// </summary>
		static private XmlSerializer s_serializer;
		private PipePartSpecification m_spec;

		public SpecNotes()
		{
		}

		public SpecNotes(PipePartSpecification spec)
		{
			m_spec = spec;
		}

		internal PipePartSpecification Specification
		{
			get { return m_spec; }
		}

		public override void Add(GroupNote note)
		{
			base.Add(note);
			if (m_spec != null)
				m_spec.FireNotesOperationOccurred(NotesOperationID.Added, note);
		}

		public override bool Remove(GroupNote note)
		{
			bool removed = base.Remove(note);
			if (removed && m_spec != null)
				m_spec.FireNotesOperationOccurred(NotesOperationID.Removed, note);
			return removed;
		}

		public override bool Remove(string name)
		{
			// A missing name returns false; otherwise removal goes through Remove(GroupNote), so
			// the Removed event fires.
			return Contains(name) && Remove(this[name]);
		}

		internal void CopyFrom(SpecNotes other)
		{
			// Each source note is copied into a new GroupNote, so the two collections share no
			// items.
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
			// The deserialized collection has no specification and reports nothing; copying it in
			// raises Added per note when this one has one.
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
		private string m_note;

		public string Note
		{
			get { return m_note; }
			set
			{
				// The event is raised before the assignment, so handlers reading Note still see
				// the previous text.
				SpecNotes notes = Owner as SpecNotes;
				if (notes != null && notes.Specification != null)
					notes.Specification.FireNotesOperationOccurred(NotesOperationID.Modified, this);
				m_note = value;
			}
		}

		public GroupNote()
		{
		}

		public GroupNote(string group, string note) : base(group)
		{
			Note = note;
		}
	}
}
