/*
 * Records a data change as an operation code plus its object, and on deserialization applies the
 * opposite change to the PnPDatabase passed as the StreamingContext's Context. GetObjectData
 * writes the opcode under $$OpCode, then a table or relationship name, an id, a state and values
 * chosen by the opcode. The serialization constructor reads these back: a new row or relationship
 * is deleted, a deleted one is unerased or rebuilt, and an updated row or column gets its saved
 * values written back. Afterwards ObjectData holds the affected row, column args or relationship,
 * or null when the target could not be found.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace Autodesk.ProcessPower.DataObjects
{
    [Serializable]
    partial class PnPOperationSerializer : ISerializable  
    {
	    PnPOperationCode m_opcode;
        Object           m_object;

	    internal PnPOperationSerializer  (PnPOperationCode opcode, Object obj)
        {
            m_opcode = opcode;
            m_object = obj;
	    }

	    internal PnPOperationSerializer (SerializationInfo info, StreamingContext context)
	    {
            // Any exception while reading or applying is swallowed. The object then keeps whatever
            // was set before the exception, and ObjectData stays null if the step that assigns it
            // never ran.
            try
            {                 
                int Code;

                // The opcode is stored as a short, so it is read back with GetInt16 and widened.
                // RelationshipAfterDeleted has no case below, so only its opcode is restored.
                Code = info.GetInt16 ("$$OpCode");
                m_opcode = (PnPOperationCode) Code;

                switch (Code)
                {                  
                    case (int) PnPOperationCode.NewRow:
                    case (int) PnPOperationCode.RowDeleted:
                    case (int) PnPOperationCode.RowUpdated:
                        this.ToRowData (info, context);
                        break;

                    case (int) PnPOperationCode.ColumnUpdated:
                        this.ToColumnData (info, context);
                        break;

                    case (int) PnPOperationCode.NewRelationship:
                    case (int) PnPOperationCode.RelationshipDeleted:
                        this.ToRelationshipData (info, context);
                        break;
                }
            }
            catch
            {
            }
	    }

	    public virtual void GetObjectData (SerializationInfo info, StreamingContext context)
	    {
            // Failures are swallowed here too, so the stream may end up holding only part of the
            // data.
            try
            { 
            info.AddValue ("$$OpCode", (short)m_opcode);
               
            switch (m_opcode)
            {
                case PnPOperationCode.NewRow:
                case PnPOperationCode.RowDeleted:
                    this.GetRowData (info, context);
                break;

                // RowUpdated takes its own path because its object is a PnPRowUpdatedData that
                // holds only the changed columns, not a PnPRow.
                case PnPOperationCode.RowUpdated:
                    this.GetUpdatedRowData (info, context);
                break;

                case PnPOperationCode.ColumnUpdated:                    
                    this.GetColumnData (info, context);
                    break;

                case PnPOperationCode.NewRelationship:
                case PnPOperationCode.RelationshipDeleted:
                case PnPOperationCode.RelationshipAfterDeleted:
                    this.GetRelationshipData (info, context);
                    break;
            }
            }
            catch
            {
            }
        }

	    public PnPOperationCode OperationCode
	    {
		    get {return m_opcode;}
	    }

	    public Object ObjectData
	    {
		    get {return m_object;}
	    }
	  
	    private void GetColumnData (SerializationInfo info, StreamingContext context)
	    {
		    PnPColumnOperationArgs Args;
		    
            Args = (PnPColumnOperationArgs) m_object;

		    string Tablename = Args.Row.Table.Name;           
		    info.AddValue ("$$tname", Tablename);

		    int RowId = Args.Row.RowId;
		    info.AddValue ("$$RowId", RowId);

		    // The state is saved so the reader can call AcceptChanges when the row was Unchanged
		    // before the edit.
		    DataRowState State = Args.Row.RowState;
		    info.AddValue ("$$State", (int)State);

		    string Column = Args.Column.Name;
		    info.AddValue ("$$Name", Column);

		    Type NullType = typeof (System.DBNull);

            // DBNull is stored as null, and the reader turns null back into DBNull.Value.
            if (Args.OldValue.GetType() == NullType)
		    {
			    info.AddValue ("$$Value", null);
		    }
		    else
		    {
			    Object Value = Args.OldValue;
			    info.AddValue ("$$Value", Value);
		    }

            GC.KeepAlive (this);
        }

	    private void GetRowData (SerializationInfo info, StreamingContext context)
        {  
		    PnPRow     Row = (PnPRow) m_object;

		    string Tablename = Row.Table.Name;
		    info.AddValue ("$$tname", Tablename);

            int RowId = Row.RowId;
		    info.AddValue ("$$RowId", RowId);

		    DataRowState State = Row.RowState;
		    info.AddValue ("$$State", (int)State);

		    switch (m_opcode)
		    {	
		    case PnPOperationCode.NewRow:
			    break;

		    case PnPOperationCode.RowUpdated:
		    case PnPOperationCode.RowDeleted:
                    int Count;
                    int Column;
                    Object Value;

				    PnPTable Table = Row.Table;

				    Count = Table.AllColumns.Count;

				    for (Column = 0; Column < Count; ++Column)
				    {
					    PnPColumn EachColumn = Table.AllColumns[Column];
                                
                            // For RowDeleted, each stored column value is written under the
                            // column's own name so a rebuilt row can be refilled. Expression and
                            // extension columns are skipped, and the reader skips them in the same
                            // way.
                            if (!EachColumn.IsExpression &&
                                !EachColumn.IsExtensionColumn)
                            {
					            Value = Row[EachColumn.Name];

					            if (Convert.IsDBNull (Value))
					            {
						            info.AddValue (EachColumn.Name, null);
					            }
					            else
					            {
						            info.AddValue (EachColumn.Name, Value);
					            }
                            }
				    }              
			    break;
		    }

            GC.KeepAlive(this);
	    }
      
        void GetUpdatedRowData (SerializationInfo info, StreamingContext context)
        {
            switch (m_opcode)
            {
                case PnPOperationCode.RowUpdated:
                {
                    PnPRowUpdatedData RowData = (PnPRowUpdatedData)m_object;

                    string Tablename = RowData.TableName;
                    info.AddValue("$$tname", Tablename);

                    int RowId = RowData.RowId;
                    info.AddValue("$$RowId", RowId);

                    DataRowState State = RowData.RowState;
                    info.AddValue("$$State", (int)State);

                    // Values are keyed by position. With changed columns A and B, this writes
                    // $$Count 2, $$n0 "A", $$v0 A's value, $$n1 "B" and $$v1 B's value.
                    int Count = RowData.Columnnames.Count;
                    info.AddValue("$$Count", Count);

                    int index = 0;
                    foreach (String Columnname in RowData.Columnnames)
                    {
                        String Columnname_s = string.Format("$$n{0}", index);
                        String Values_s = string.Format("$$v{0}", index);

                        info.AddValue(Columnname_s, Columnname);

                        Object Value = RowData[Columnname];
                        if (Convert.IsDBNull(Value))
                        {
                            info.AddValue(Values_s, null);
                        }
                        else
                        {
                            info.AddValue(Values_s, Value);
                        }

                        ++index;
                    }
                    break;
                }
            }

            GC.KeepAlive(this);
        }

     	  
	    private void GetRelationshipData (SerializationInfo info, StreamingContext context)
        {  
 		    // Only PnPMemoryRelationship objects are written. Any other object adds nothing after
 		    // the opcode, so reading $$rname later throws, and the constructor swallows that.
 		    PnPMemoryRelationship memrelation = m_object as PnPMemoryRelationship; 
		    if (memrelation != null)
            {
				PnPRelationship relation = memrelation;

			    string Name = relation.RelationshipType.Name;
			    info.AddValue ("$$rname", Name);

			    int RelId = relation.RelationshipId;
			    info.AddValue ("$$RelId", RelId);

                DataRowState State = relation.RelationshipState;
			    info.AddValue ("$$State", (int)State);

                switch (m_opcode)
			    {
			    case PnPOperationCode.NewRelationship:
				    break;

			    case PnPOperationCode.RelationshipDeleted:
                        {
					    // serialize the guid, timestamp and values
					    ValueType NativeGuid = relation.RelationshipGuid;
					    info.AddValue (PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, NativeGuid);

					    Int64 Timestamp = relation.Timestamp;
					    info.AddValue (PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, Timestamp);

					    PnPRelationshipType reltype = relation.RelationshipType;

					    // Each role's row id is stored under the role name and each property value
					    // under the property name, which is how ToRelationshipData reads them
					    // back.
					    foreach (PnPRoleType role in reltype.RoleTypes)
					    {
						    int value = relation[role];
                            string rolename = role.Name;

						    info.AddValue (rolename, value);
					    }

					    foreach (PnPRelationshipProperty p in reltype.Properties)
					    {
						    object Value = relation.PropertyValues[p];
						    string Columnname = p.Name;

						    info.AddValue (Columnname, Value);
					    }
                        }
					    break;
			    }

                GC.KeepAlive (this);
	        }
        }

	    private void ToRowData (SerializationInfo info, StreamingContext context)
        {
		    // The context must carry the target PnPDatabase. If the table is missing, the step
		    // ends and ObjectData stays null.
		    PnPDatabase Database = (PnPDatabase) context.Context;

            string tablename = info.GetString ("$$tname");

		    if (!Database.Tables.Contains (tablename))
		    {
			    GC.KeepAlive (this);
                return;
		    }

		    PnPTable     Table = Database.Tables[tablename];
		    int          RowId = info.GetInt32 ("$$RowId");
		    PnPTableRow  Row   = null;

		    switch (m_opcode)
		    {
		    case PnPOperationCode.NewRow:
			    // An insert is reversed by deleting the row, if it is still present.
			    Row = (PnPTableRow) Table.Rows.Find (RowId);
			    if (Row != null)
			    {
				    Row.Delete();
			    }
			    break;

		    case PnPOperationCode.RowUpdated:
			    Row = (PnPTableRow) Table.Rows.Find (RowId);
			    if (Row == null)
			    {
				    break;
			    }

			    // The saved values are written between BeginEdit and EndEdit, and a null read back
			    // becomes DBNull.Value.
			    Row.BeginEdit();
			    int Count = info.GetInt32 ("$$Count");
			    for (int index = 0; index < Count; ++index)
			    {
				    string Columnname = info.GetString (string.Format ("$$n{0}", index));
				    Object Value = info.GetValue (string.Format ("$$v{0}", index), typeof (Object));
				    Row.SetPropertyValue (Columnname, Value ?? DBNull.Value);
			    }
			    Row.EndEdit();
			    break;

		    case PnPOperationCode.RowDeleted:
			    // An erased row is restored first. A new row with the same id is created only when
			    // no erased row exists.
			    Row = (PnPTableRow) Table.UneraseRow (RowId);
			    bool bUnerased = Row != null;
			    if (!bUnerased)
			    {
				    Row = (PnPTableRow) Table.NewRow (RowId);
			    }

			    foreach (PnPColumn EachColumn in Table.AllColumns)
			    {
				    if (!EachColumn.IsExpression && !EachColumn.IsExtensionColumn)
				    {
					    try
					    {
						    // A column missing from the stream throws SerializationException and
						    // is skipped, so that column is not set from the stream.
						    Object Value = info.GetValue (EachColumn.Name, EachColumn.ColumnType);
						    Row.SetPropertyValue (EachColumn.Name, Value ?? DBNull.Value);
					    }
					    catch (SerializationException)
					    {
					    }
				    }
			    }

			    // Unerased rows go back through AddRow, and newly created ones go through
			    // Rows.Add.
			    if (bUnerased)
			    {
				    Table.AddRow (Row, true);
			    }
			    else
			    {
				    Table.Rows.Add (Row);
			    }
			    break;
		    }

		    m_object = Row;

            GC.KeepAlive (this);
        }

	    private void ToColumnData (SerializationInfo info, StreamingContext context)
        {
		    PnPDatabase Database = (PnPDatabase) context.Context;

            string tablename = info.GetString ("$$tname");

		    if (m_opcode == PnPOperationCode.ColumnUpdated)
		    {
			    if (!Database.Tables.Contains (tablename))
			    {
				    GC.KeepAlive (this);
				    return;
			    }

			    PnPTable Table = Database.Tables[tablename];
			    int      RowId = info.GetInt32 ("$$RowId");
			    DataRowState State  = (DataRowState) info.GetInt32 ("$$State");
			    string   Columnname = info.GetString ("$$Name");
			
                if (!Table.AllColumns.Contains (Columnname))
			    {
				    GC.KeepAlive (this);
                    return;
			    }

			    PnPTableRow Row = (PnPTableRow) Table.Rows.Find (RowId);
			    PnPColumn Column = Table.AllColumns[Columnname];
			    Type Columntype = Column.ColumnType;
			    String name = "$$Value";
			    Object NewValue = info.GetValue (name, Columntype);

                // The value from before the restore is kept, so the returned args carry it as the
                // old value and the restored value as the new one.
                Object OldValue = Row[Columnname];

			    if (NewValue != null)
			    {
				    Row[Columnname] = NewValue;
			    }
			    else
			    {
				    Row[Columnname] = DBNull.Value;
			    }

			    // If the row was Unchanged when the edit was recorded, AcceptChanges clears the
			    // change this restore just made.
			    if (State == DataRowState.Unchanged)
			    {
				    Row.AcceptChanges();
			    }

			    m_object = new PnPColumnOperationArgs (Row, Column, OldValue, NewValue);
		    }
	    }

	    private void ToRelationshipData (SerializationInfo info, StreamingContext context)
	    {
		    PnPDatabase Database = (PnPDatabase) context.Context;

            string tablename = info.GetString ("$$rname");

		    if (!Database.RelationshipTypes.Contains (tablename))
		    {
			    GC.KeepAlive (this);
                return;
		    }

		    PnPRelationshipType    RelType = Database.RelationshipTypes[tablename];
		    int                    RelId   = info.GetInt32 ("$$RelId");
            int                    State   = info.GetInt32 ("$$State");

            PnPRelationship  Relation = null;

		    switch (m_opcode)
		    {
                case PnPOperationCode.NewRelationship:
                {
                    // A new relationship is reversed by deleting it, if it still exists.
                    Relation = RelType.Relationships.Find(RelId);
                    if (Relation != null)
                    {
                        Relation.Delete();
                    }
                }
                break;

                case PnPOperationCode.RelationshipDeleted:
                {             
					// An erased relationship is restored first. Otherwise it is rebuilt from the
					// stored guid, timestamp, role row ids and property values.
					Relation = RelType.UneraseRelationship (RelId);
					if (Relation == null)
					{					  
						var Guid = PnPHelpers.GetGuid (info.GetValue (PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, typeof (System.Guid)));
						long Timestamp = info.GetInt64 (PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP);

						var RoleList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.String, System.Int32>>();
						bool bAllRowsExist = true;

						foreach (PnPRoleType Role in RelType.RoleTypes)
						{
							int Value = info.GetInt32 (Role.Name);

							// If any role's row no longer exists, the relationship is not rebuilt
							// and ObjectData ends up null.
							if (!Database.RowExists (Value))
							{
								bAllRowsExist = false;
								break;
							}
							else
							{
								int rowId = info.GetInt32 (Role.Name);
								string name = Role.Name;
								var roleRowPair = new System.Collections.Generic.KeyValuePair<String, Int32> (name, rowId);

								RoleList.Add (roleRowPair);
							}
						}

						if (bAllRowsExist)
						{
							Relation = RelType.CreateRelationship (RoleList.ToArray());

							foreach (PnPRelationshipProperty Property in RelType.Properties)
							{
								var DataType  = Property.PropertyType;
								string Columnname = Property.Name;

                                // A null here was a DBNull when written, so it is stored back as
                                // DBNull.Value.
                                var Value    = info.GetValue (Columnname, DataType);
								if (Value == null)
								{
									Relation.PropertyValues[Property.Name] = DBNull.Value;
								}
								else
								{
									Relation.PropertyValues[Property.Name]  = Value;
								}
							}

							Relation.RelationshipGuid = Guid;
							Relation.Timestamp = Timestamp;

							// The rebuilt relationship is added under the original id, so anything
							// that refers to RelId finds it.
							RelType.AddRelationship (RelId, Relation);

						}
					}

				break;
				}
			}

			m_object = Relation;

            GC.KeepAlive (this);
        }
    }
}
