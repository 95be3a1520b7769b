using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Autodesk.ProcessPower.Common;
#if !NETSTANDARD
using System.Data.OleDb;
#endif

namespace Autodesk.ProcessPower.DataObjects
{
	public abstract class PnPOperationEntry
	{
		private PnPUndoRecorder m_owner;
		public abstract bool Revert(bool bUndoing);
#pragma warning disable IDE0290 // Use primary constructor
		public PnPOperationEntry(PnPUndoRecorder recorder)
#pragma warning restore IDE0290 // Use primary constructor
		{
			this.m_owner = recorder;
		}

		public PnPUndoRecorder Owner
		{
			get { return m_owner; }
		}

	}

	public class PnPDatabaseOperation : PnPOperationEntry
	{
		private byte[] m_opbuffer;
#pragma warning disable IDE0290 // Use primary constructor
		public PnPDatabaseOperation(PnPUndoRecorder recorder, byte[] buffer) : base(recorder)
#pragma warning restore IDE0290 // Use primary constructor
		{
			this.m_opbuffer = buffer;
		}

		public override bool Revert(bool bUndoing)
		{
			Owner.RevertOperation(m_opbuffer);
			return true;
		}
	}

	public class PnPOperationStart : PnPOperationEntry
	{
		private string m_name;
#pragma warning disable IDE0290 // Use primary constructor
		public PnPOperationStart(PnPUndoRecorder recorder, string name)
#pragma warning restore IDE0290 // Use primary constructor
			:
		base(recorder)
		{
			this.m_name = name;
		}

		public string Name
		{
			get { return m_name; }
		}

		public override bool Revert(bool bUndoing)
		{
			if (bUndoing)
			{
				Owner.WriteRedoMark(this);
			}
			else
			{
				Owner.WriteUndoMark(this);
			}
			return true;
		}
	}
	public class PnPRedoOperationStart : PnPOperationEntry
	{
		public PnPRedoOperationStart(PnPUndoRecorder recorder)
		: base(recorder)
		{}

		public override bool Revert(bool bUndoing)
		{
			return true;
		}

	}


	public abstract class PnPUndoRecorder : System.IDisposable
	{
		private bool m_bIsUndoing;
		private bool m_bIsRedoing;
		private LinkedList<PnPOperationEntry> m_undostack;
		private LinkedList<PnPOperationEntry> m_redostack;
		private bool m_bEnabled;

		private	bool	m_bRedoEnabled;
	
		public abstract void RevertOperation(byte[] opbuffer);

#pragma warning disable IDE0290 // Use primary constructor
		protected PnPUndoRecorder()
#pragma warning restore IDE0290 // Use primary constructor
		{
			this.m_undostack = new LinkedList<PnPOperationEntry>();
			this.m_redostack = new LinkedList<PnPOperationEntry>();
			m_bIsUndoing = false;
			m_bIsRedoing = false;
			m_bRedoEnabled = true;
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{}

		public bool IsUndoing
		{
			get
			{ return this.m_bIsUndoing; }
			set
			{ m_bIsUndoing = value; }
		}

		public bool IsRedoing
		{
			get
			{ return this.m_bIsRedoing; }
			internal set
			{ m_bIsRedoing = value; }
		}


		public bool IsUndoStackEmpty
		{
			get
			{
				return this.m_undostack.Count == 0;
			}
		}

		public bool IsRedoStackEmpty
		{
			get
			{ return this.m_redostack.Count == 0; }
		}

		public bool EnableRecording(bool bEnable)
		{
			bool oldValue = this.m_bEnabled;
			if (bEnable == false)
			{
				StopRecording();
			}
			else
			{
				StartRecording();
			}
			return oldValue;
		}

		public bool EnableRedoRecording(bool bEnable)
		{
			bool oldvalue = m_bRedoEnabled;
			m_bRedoEnabled = bEnable;
			return oldvalue;
		}

		public void Undo()
		{
			Undo(1);
		}
		public void Undo(string mname)
		{
			Undo(MarkIndex(mname));
		}
		public void Undo(int nMarks)
		{
            if (IsUndoing || IsRedoing)
            {
				return;
            }

			try
			{
				IsUndoing = true;
				int cnt = 0;
				if (this.m_undostack.Count > 0 && cnt < nMarks && m_bRedoEnabled)
				{
					PnPRedoOperationStart redostart = new PnPRedoOperationStart(this);
					this.m_redostack.AddFirst(redostart);
				}

				while (this.m_undostack.Count > 0 && cnt < nMarks)
				{
					PnPOperationEntry ent = this.m_undostack.First.Value;
					this.m_undostack.RemoveFirst();
					if (ent is PnPOperationStart)
					{
						cnt++;
					}
					ent.Revert(true);
				}
			}
			finally
			{
				IsUndoing = false;
			}
		}

		/// <summary>
		/// discards operations that occurred after the last mark
		/// </summary>
		public void DiscardUndo()
		{
			DiscardUndo(1);
		}

		public void DiscardUndo(string mname)
		{
			DiscardUndo(MarkIndex(mname));
		}
		/// <summary>
		/// discards nMarks operations that occurred after last mark
		/// </summary>
		/// <param name="nMarks"></param>
		public void DiscardUndo(int nMarks)
		{
			if (IsUndoing || IsRedoing)
			{
				return;
			}
			try
			{
				IsUndoing = true;
				int cnt = 0;
				while (this.m_undostack.Count > 0 && cnt < nMarks)
				{
					PnPOperationEntry ent = this.m_undostack.First.Value;
					this.m_undostack.RemoveFirst();
					if (ent is PnPOperationStart)
					{
						cnt++;
					}
				}
			}
			finally
			{
				IsUndoing = false;
			}
		}

		public void Redo()
		{
			if (IsUndoing || IsRedoing)
			{
				return;
			}
			try
			{
				IsRedoing = true;
				while (this.m_redostack.Count > 0)
				{
					PnPOperationEntry ent = this.m_redostack.First.Value;
					this.m_redostack.RemoveFirst();
					ent.Revert(false);
					if (ent is PnPRedoOperationStart)
					{
						break;
					}
				}
			}
			finally
			{
				IsRedoing = false;
			}
		}

		public StringCollection MarkNames
		{
			get
			{
				StringCollection nms = new StringCollection();
				foreach (PnPOperationEntry ent in this.m_undostack)
				{
					PnPOperationStart stent = ent as PnPOperationStart;
					if (stent != null)
					{
						nms.Add(stent.Name);
					}
				}
				return nms;
			}
		}

		public int MarkIndex(string name)
		{
			int idx = 0;
			foreach (PnPOperationEntry ent in this.m_undostack)
			{
				PnPOperationStart stent = ent as PnPOperationStart;
				if (stent != null)
				{
					idx++;
					if (string.Compare(stent.Name, name, StringComparison.Ordinal) == 0)
					{
						return idx;
					}
				}
			}
			return 0;
		}
		public void WriteStartMark(string name)
		{
            WriteUndoMark(new PnPOperationStart(this, name));
		}

		internal void WriteRedoMark(PnPOperationStart doe)
		{
			if (m_bRedoEnabled)
			{
				this.m_redostack.AddFirst(doe);
			}
		}

		internal void WriteUndoMark(PnPOperationStart doe)
		{
			this.m_undostack.AddFirst(doe);
		}
		public void WriteOperationOccurred(PnPOperationEntry opentry)
		{
			if (IsUndoing)
			{
				if (m_bRedoEnabled)
				{
					this.m_redostack.AddFirst(opentry);
				}
			}
			else {
				if (!IsRedoing)
				{
					m_redostack.Clear();
				}
				m_undostack.AddFirst(opentry);
			}
		}

		public virtual void StartRecording()
		{
			m_bEnabled = true;
		}
		public virtual void StopRecording()
		{
			m_bEnabled = false;
		}
	}

   
	
	public class PnPDatabaseUndoRecorder : PnPUndoRecorder
	{
		private PnPDatabase m_db;

#pragma warning disable IDE0290 // Use primary constructor
		public PnPDatabaseUndoRecorder(PnPDatabase db)
#pragma warning restore IDE0290 // Use primary constructor
		{
			this.m_db = db; 
			StartRecording();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				StopRecording();
				m_db = null;
			}
			base.Dispose(disposing);
		}
		public override void RevertOperation(byte[] opbuffer)
		{
			m_db.RevertOperation(opbuffer);
		}
		public override void StartRecording()
		{
			base.StartRecording();
			m_db.OperationOccurred -= new PnPOperationOccurredEventHandler(this.OperationOccurred);
			m_db.OperationOccurred += new PnPOperationOccurredEventHandler(this.OperationOccurred);
		}
		public override void StopRecording()
		{
			base.StopRecording();
			m_db.OperationOccurred -= new PnPOperationOccurredEventHandler(this.OperationOccurred);
		}

		internal void OperationOccurred(object sender, PnPOperationOccurredEventArgs e)
		{
			PnPDatabaseOperation opent = new PnPDatabaseOperation(this, e.Buffer);
			this.WriteOperationOccurred(opent);
		}
	}

}
