using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects
{
    public static class PnPOperationSerializerTools
    {
        public static PnPRowUpdatedData ToPnPRowUpdatedData(this PnPTableRow row, PnPOperationCode opCode)
        {
            // Create RowUpdatedData from the PnPTable Row
            PnPRowUpdatedData rowUpdatedData = new PnPRowUpdatedData(row.Table.Name, row.RowId, row.RowState);

            // If the opCode is NewRow, no additional information needs to be added to the RowUpdatedData
            if (opCode == PnPOperationCode.NewRow)
            {
                // The RowUpdatedData will have only Tablename, RowId and RowState values 
                return rowUpdatedData;
            }

            // Looping over all the columns of the passed row.
            foreach (PnPColumn col in row.Table.AllColumns)
            {
                object colValue = row[col.Name];

                // Making value null if the value is of type DbNull 
                colValue = (Convert.IsDBNull(colValue) || colValue == null) ? null : colValue;
                // Adding the Column name and respective value to the RowUpdatedData dictionary.
                rowUpdatedData.Add(col.Name, colValue);
            }
            return rowUpdatedData;
        }
    }

    
    //Converter for PnPRowUpdatedData
    public class PnPRowUpdatedDataConverter : JsonConverter<PnPRowUpdatedData>
    {
        // Type of the operation (NewRow/RowDeleted/RowUpdated)
        public PnPOperationCode OpCode { get; set; }

        //Read method is used for de-serialization when the listener acknowledges the operation 
        public override PnPRowUpdatedData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Initializing the rowUpdatedData Object that will be returned at the end of the function.
            PnPRowUpdatedData rowUpdatedData = new PnPRowUpdatedData(String.Empty, -1, DataRowState.Unchanged);
            
            //Next read is used to read the opening '{' curly bracket of the json.
            reader.Read();

            //Next read is used to advance the reader to read the next property name in the json
            reader.Read();
            //Setting the value of tablename to the RowUpdatedData object
            rowUpdatedData.TableName = reader.GetString() ?? String.Empty;

            //Reading the next property name and its value
            reader.Read();
            reader.Read();
            //Setting the value of RowId to the RowUpdatedData object
            rowUpdatedData.RowId = reader.GetInt32();

            //Reading the next property name and its value
            reader.Read();
            reader.Read();
            //Setting the value of RowState to the RowUpdatedData object
            rowUpdatedData.RowState = (DataRowState)reader.GetInt32();

            // Reading the token after RowState value which is considered as "values"
            reader.Read();

            //This while loop traverses till the end of the json structure by setting column name,value and type of value to the RowUpdatedData object
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.StartObject || reader.TokenType == JsonTokenType.EndObject)
                    continue;
                //Reading the next property name and its value (Column name)
                var columnName = reader.GetString();
                //Advancing the reader to the next token to read the column value
                reader.Read();

                if (reader.TokenType == JsonTokenType.Null)
                {
                    // if the value of a particular column is null, setting the value as null (read back as DBNull)
                    rowUpdatedData.Add(columnName, null);
                }
                else
                {
                    // reading column value from the current token
                    string colValue = reader.GetString();

                    // Advancing the reader to the next token to read the type of column value
                    reader.Read();
                    reader.Read();

                    // Reading type of the column value from the current token
                    string typeString = reader.GetString();

                    // Creating an object of the respective datatype, based on the string value of the object type, using Deserialize method.
                    object colValueObject = JsonSerializer.Deserialize(colValue, ResolveValueType(typeString));

                    // Setting the column value to the RowUpdatedData object
                    rowUpdatedData.Add(columnName, colValueObject);
                }
            }
            //returning the constructed RowUpdatedData object
            return rowUpdatedData;
        }

        // Resolves the type name of a column value, accepting only the value types a column can hold.
        private static Type ResolveValueType(string typeString)
        {
            Type type = typeString == null ? null : Type.GetType(typeString, false);
            if (type != null && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) ||
                type == typeof(Guid) || type == typeof(byte[])))
                return type;
            throw new JsonException("Unsupported value type: " + typeString);
        }

        // Write method will be called by the Serializer when the source database send the json structure.
        public override void Write(Utf8JsonWriter writer, PnPRowUpdatedData value, JsonSerializerOptions options)
        {
            // start object defines the opening '{' curly bracket of the json file.
            writer.WriteStartObject();
            writer.WriteString("TableName", value.TableName);
            writer.WriteNumber("RowId", value.RowId);
            writer.WriteNumber("RowState", (int)value.RowState);

            // This if condition will be executed for RowUpdated and RowDeleted case.
            // For RowUpdated and RowDeleted case, it'll write the value of the columns and its value in the json structure.
            if (OpCode == PnPOperationCode.RowUpdated || OpCode == PnPOperationCode.RowDeleted)
            {
                //Writing the property name as 'values'.
                writer.WritePropertyName("values");
                writer.WriteStartObject();
                foreach (var column in value.Columnnames)
                {
                    // If the column name is not null, the value of " column value and its type is retrieved and converted to json format"
                    if (!String.IsNullOrEmpty(column))
                    {
                        object colValue = value[column];
                        //Writing it into json structure if the column value is not null.
                        if (!(Convert.IsDBNull(colValue) || colValue == null))
                        {
                            writer.WriteString(column, JsonSerializer.Serialize(colValue));
                            writer.WriteString("type", colValue.GetType().ToString());
                        }
                        else
                        {
                            writer.WriteNull(column);
                        }
                    }
                }
                // This end object will be written to the stream once the traverse of all the columns are over.
                writer.WriteEndObject();
            }
            
            // ending the json file.
            writer.WriteEndObject();
        }
    }

    
    // Data of a column update operation
    [JsonConverter(typeof(PnPColumnOperationArgsConverter))]
    public class PnPColumnOperationArgs
    {
        // This function creates an object for the PnPColumnOperationArgs class based on the parameter values passed to it.
        internal PnPColumnOperationArgs(PnPRow row, PnPColumn col, object oldval, object newval)
        {
            OldValue = oldval;
            NewValue = newval;
            
            // If the row is not null, then the Name of the tabe is need to be retrieved
            TableName = row != null ? row.Table.Name : null;
            RowId = row != null ? row.RowId : -1;
            RowState = row != null ? row.RowState : DataRowState.Unchanged;
            ColumnName = col?.Name;
            ColumnValue = row != null ? row[col.Name] : null;

            // Seting row and col values of the PnPColumnOperationArgs object to the values passed as parameter.
            Row = row;
            Column = col;
        }

        // Properties describing the column operation.
        public string TableName { get; set; }
        public int RowId { get; set; }
        public DataRowState RowState { get; set; }
        public string ColumnName { get; set; }
        public object ColumnValue { get; set; }

        // Getter and Setter properties for the class
        public object NewValue { get; set; }

        public object OldValue { get; set; }

        //Setting JsonIgnore to  row property so that the property will be ignored when it is processed by the serializer.
        [JsonIgnore]
        public PnPRow Row { get; private set; }

        //Setting JsonIgnore to column property so that the property will be ignored when it is processed by the serializer.
        [JsonIgnore]
        public PnPColumn Column { get; private set; }
    }

    // Converter for PnPColumnOperationArgs class
    public class PnPColumnOperationArgsConverter : JsonConverter<PnPColumnOperationArgs>
    {
        //Read method is used for de-serialization when the listener acknowledges the column update operation 
        public override PnPColumnOperationArgs Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Constructing the object of the PnPColumnOperationArgs class.
            PnPColumnOperationArgs args = new PnPColumnOperationArgs(null, null, null, null);
            //Next read is used to read the opening '{' curly bracket of the json file.
            reader.Read();

            //Next read is used to advance the reader to read the next property name in the json
            reader.Read();
            //Setting the value of tablename to the args object
            args.TableName = reader.GetString() ?? String.Empty;

            //Reading the next property name and its value
            reader.Read();
            reader.Read();
            //Setting the value of RowId to the args object
            args.RowId = reader.GetInt32();

            //Reading the next property name and its value
            reader.Read();
            reader.Read();
            //Setting the value of RowState to the args object
            args.RowState = (DataRowState)reader.GetInt32();

            //Reading the next property name and its value
            reader.Read();
            //Setting the columnName in the PnPColumnArgs Object
            reader.Read();
            args.ColumnName = reader.GetString() ?? String.Empty;

            //Reading the next property name and its value
            reader.Read();
            reader.Read();

            //Setting the columnValue to the respective based on the type of the respective column.
            if (reader.TokenType == JsonTokenType.Null)
            {
                // if the column value is null, setting it as null (read back as DBNull).
                args.ColumnValue = null;

            }
            else
            {
                //Reading the column value and storing it in a variable
                string colVal = GetString(reader.GetString());
                reader.Read();

                //Reading the type of the value and storing it in a variable
                reader.Read();
                string typeString = reader.GetString();
                // Deserializing the column value into the respective object type based on the string value of the object type
                args.ColumnValue = JsonSerializer.Deserialize(colVal, ResolveValueType(typeString));

            }

            //Loop to traverse till the end of the json file
            do
            {
            } while (reader.Read() && reader.TokenType != JsonTokenType.EndObject);

            return args;
        }

        // Write method will be called by the Serializer when the source database send the serialized json data.
        public override void Write(Utf8JsonWriter writer, PnPColumnOperationArgs value, JsonSerializerOptions options)
        {
            // Writing opening curly brace of the json file
            writer.WriteStartObject();
            // Writing Table name in json format
            writer.WriteString("TableName", value.TableName);
            //writing RowId in json format
            writer.WriteNumber("RowId", value.RowId);
            //writing rowstate in json format
            writer.WriteNumber("RowState", (int)value.RowState);
            // Writing ColumnName in json format
            writer.WriteString("ColumnName", value.ColumnName);

            // Writing column value and its type in json format
            if (!(Convert.IsDBNull(value.OldValue) || value.OldValue == null))
            {
                writer.WriteString("ColumnValue", JsonSerializer.Serialize(value.OldValue));
                writer.WriteString("type", value.OldValue.GetType().ToString());
            }
            else
            {
                writer.WriteNull("ColumnValue");
            }

            // Writing closing curly brace of the json file.
            writer.WriteEndObject();
        }

        private string GetString(String str)
        {
            return (str == "{}") ? String.Empty : str;
        }

        // Resolves the type name of a column value, accepting only the value types a column can hold.
        private static Type ResolveValueType(string typeString)
        {
            Type type = typeString == null ? null : Type.GetType(typeString, false);
            if (type != null && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) ||
                type == typeof(Guid) || type == typeof(byte[])))
                return type;
            throw new JsonException("Unsupported value type: " + typeString);
        }
    }
   
   
    
    // Data of a relationship operation
    public class PnPRelationshipOperationArgs
    {
        // Initializing values for the Roles and Properties dictionary of the class. 
        public Dictionary<String, int> Roles { get; set; } = new Dictionary<String, int>();

        public Dictionary<String, Object> Properties { get; set; } = new Dictionary<String, Object>();

        // This function is used for creating an object of the PnPRelationshipOperation class based on the PnPRelationship passed to it on client side.
        public PnPRelationshipOperationArgs(PnPRelationship rel)
        {
            // If a relationship is passed as parameter, setting all the relevant data with help of attributes provided by the class.
            if (rel != null)
            {
                // Name of the relationship associated
                RelationshipTypeName = rel.RelationshipType.Name;
                //Id of the relationship associated.
                RelationshipId = rel.RelationshipId;
                //State of the relationship associated.
                RelationshipState = rel.RelationshipState;
                // GUID of the relationship associated.
                RelationshipIdGuid = rel.RelationshipGuid;
                // Timestamp value of the relationship associated.
                RelationshipIdTimestamp = rel.Timestamp;

                // Adding roles of the relationship associated to the Roles dictionary.
                PnPRelationshipType relType = rel.RelationshipType;
                foreach (PnPRoleType roleType in relType.RoleTypes)
                {
                    Roles.Add(roleType.Name, rel[roleType]);
                }

                // Adding properties of the relationship associated to the Properties dictionary.
                foreach (PnPRelationshipProperty relProp in relType.Properties)
                {
                    Properties.Add(relProp.Name, rel.PropertyValues[relProp.Name]);
                }
            }
        }

        // Adding the properties of the relationship associated as setter and getter properties for the class.
        public String RelationshipTypeName { get; set; }
        public int RelationshipId { get; set; }
        public DataRowState RelationshipState { get; set; }
        public Guid RelationshipIdGuid { get; set; }
        public long RelationshipIdTimestamp { get; set; }
    }


    // Converter for PnPRelationshipOperationArgs
    public class PnPRelationshipOperationArgsConverter : JsonConverter<PnPRelationshipOperationArgs>
    {
        // Type of the operation (NewRelationship/RelationshipDeleted)
        public PnPOperationCode OpCode { get; set; }

        //Read method is used for de-serialization when the listener acknowledges the operation triggered in source database.
        public override PnPRelationshipOperationArgs Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Initialize a constructor of PnPRelationshipOperationArgs with null parameter.
            PnPRelationshipOperationArgs args = new PnPRelationshipOperationArgs(null);
            
            // Next read is used to read the opening '{' curly bracket of the json.
            reader.Read();

            // Next read is used to advance the reader to read the next property name in the json
            reader.Read();
            // Setting the name of the relationship to the PnPRelationshipOperationArg object
            args.RelationshipTypeName = reader.GetString() ?? String.Empty;

            // Reading the next property name and its value
            reader.Read();
            reader.Read();
            // Seting the Id of the relationship to the PnPRelationshipOperationArg object
            args.RelationshipId = reader.GetInt32();

            // Reading the next property name and its value
            reader.Read();
            reader.Read();
            // Seting the state of the relationship to the PnPRelationshipOperationArg object
            args.RelationshipState = (DataRowState)reader.GetInt32();

            // Reading the next property name and its value.
            reader.Read();

            // Traversing to the read on the json if the deserializer return EndObject, while deserializing the master json file
            if (reader.TokenType != JsonTokenType.EndObject)
            {
                // Reading the next property name and its value
                reader.Read();
                // Seting the Guid of the relationship to the PnPRelationshipOperationArg object
                args.RelationshipIdGuid = Guid.Parse(reader.GetString() ?? String.Empty);

                // Reading the next property name and its value
                reader.Read();
                reader.Read();
                // Seting the time stamp of the relationship to the PnPRelationshipOperationArg object
                args.RelationshipIdTimestamp = reader.GetInt64();

                // Reading the next token which is a property name "Roles" to the PnPRelationshipOperationArg object
                reader.Read();
                // Traverse till the end of the "Roles" section if the property name is "Role" 
                if (reader.GetString() == "Roles")
                {
                    // Traversal through all the rows.
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                    {
                        // Traversal through all the startobject of the row
                        if (reader.TokenType != JsonTokenType.StartObject)
                        {
                            // Reading the next property name and its value and storing it in a variable.
                            string roleName = reader.GetString();
                            if (String.IsNullOrEmpty(roleName))
                                reader.Read();
                            else
                            {
                                // Reading the next property name and its value and storing it in a variable.
                                reader.Read();
                                int roleValue = reader.GetInt32();
                                // Adding all the roles to the PnPRelationshipOperationArg object.
                                args.Roles.Add(roleName, roleValue);
                            }
                        }
                    }

                    // Reading the next property name and its value
                    reader.Read();
                    //traverse till the end of the properties section if the property name is properties
                    if (reader.GetString() == "Properties")
                    {
                        // Read the properties until the token becomes the END OF OBJECT.
                        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                        {
                            // Traversal through all the startobject of the row.
                            if (reader.TokenType != JsonTokenType.StartObject)
                            {
                                // Reading the next property name and its value and storing it in a variable.
                                string prop = reader.GetString();
                                // Advancing the reader to read the column value
                                reader.Read();

                                // If the property is null
                                if (reader.TokenType == JsonTokenType.Null)
                                {
                                    // Adding it to the args object by assigning it with an empty string
                                    args.Properties.Add(prop, String.Empty);
                                }
                                else
                                {
                                    // Reading the property value and storing it in a variable
                                    string propValue = reader.GetString();
                                    // Advancing the reader it read the property type
                                    reader.Read();
                                    reader.Read();
                                    // Reading the property type and storing it in a variable.
                                    string typeString = reader.GetString();
                                    //Deserializing into object type based on the typestring
                                    object colValueObject = JsonSerializer.Deserialize(propValue, ResolveValueType(typeString));
                                    //Adding properties to the PnPRelationshipOperationArg object
                                    args.Properties.Add(prop, colValueObject);
                                }
                            }
                        }
                    }

                    // Reading the next property name and its value
                    reader.Read();
                }
            }
            
            return args;
        }

        // Resolves the type name of a property value, accepting only the value types a column can hold.
        private static Type ResolveValueType(string typeString)
        {
            Type type = typeString == null ? null : Type.GetType(typeString, false);
            if (type != null && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) ||
                type == typeof(Guid) || type == typeof(byte[])))
                return type;
            throw new JsonException("Unsupported value type: " + typeString);
        }

        // Write method will be called by the Serializer when the source database send the serialized json data.
        public override void Write(Utf8JsonWriter writer, PnPRelationshipOperationArgs value, JsonSerializerOptions options)
        {
            // Writing a opening '{' curly bracket of the json.
            writer.WriteStartObject();
            
            //Writing relationship name into json format
            writer.WriteString("RelationshipTypeName", value.RelationshipTypeName);
            // Writing relationship Id into json format
            writer.WriteNumber("RelationshipId", value.RelationshipId);
            // Writing relationship state into json format
            writer.WriteNumber("RelationshipState", (int)value.RelationshipState);

            // This if condition will be satisfied for the DeletedRelationship case.
            if (OpCode == PnPOperationCode.RelationshipDeleted)
            {
                // Writing relationship GUID into json format
                writer.WriteString("RelationshipIdGuid", value.RelationshipIdGuid.ToString());
                // Writing relationship timestamp into json format
                writer.WriteNumber("RelationshipIdTimestamp", value.RelationshipIdTimestamp);
                
                // writing Role as property name and starting the object of the roles.
                writer.WritePropertyName("Roles");
                writer.WriteStartObject();
                
                // This loop will traverse till the end of the rows under Roles and fills in the details present in respective roles.
                foreach (KeyValuePair<String, int> entry in value.Roles)
                {
                    // Writing the property name as the role associated with the relationship.
                    writer.WritePropertyName(entry.Key);
                    // Writing the number part of the role association with the relationship.
                    writer.WriteNumberValue(entry.Value);
                }
                // Ending the section once all the rows are traversed.
                writer.WriteEndObject();
                
                // writing Properties as property name, starting properties section in the json 
                writer.WritePropertyName("Properties");
                writer.WriteStartObject();
                // loop traverses till the end of the properties associated for each relationship roles.
                foreach (KeyValuePair<String, object> entry in value.Properties)
                {
                    // If the value of the retrieved props is null, writing null as the value in the json file.
                    // and the type is not addded to the json
                    if (!(Convert.IsDBNull(entry.Value) || entry.Value == null))
                    {
                        // writing object value and type to the json file.
                        writer.WriteString(entry.Key, JsonSerializer.Serialize(entry.Value));
                        writer.WriteString("type", entry.Value.GetType().ToString());
                    }
                    else
                    {
                        writer.WriteNull(entry.Key);
                    }
                }
                // Ending the section once all the rows are traversed.
                writer.WriteEndObject();
            }
            // Writing to end the total json section
            writer.WriteEndObject();
        }
    }
    
    public class PnPOperationObjectSerializer
    {
        // initializing PnP streaming context.
        private PnPStreamingContext m_context;

        // Constructor for passing the context for every instance of the PnPOperationObject.
        public PnPOperationObjectSerializer(PnPStreamingContext context)
        {
            m_context = context;
        }

        // Serializing by calling the Serialize method of the JsonSerialzer class.
        public void Serialize(Stream stream, PnPOperationObject obj, JsonSerializerOptions options = null)
        {
            JsonSerializer.Serialize(stream, obj,options);
        }

        // Deserializing by calling the Deserialize method of the JsonDeserialzer class.
        public PnPOperationObject Deserialize(Stream stream)
        {
            PnPOperationObject obj = JsonSerializer.Deserialize<PnPOperationObject>(stream);
            DeserializedEvent(obj);

            return obj;
        }

        // After deserialization, this function will be called to check which type of operation is sent source database.
        private void DeserializedEvent(PnPOperationObject obj)
        {
            try
            {
                //Checking OpCode values.
                switch (obj.OpCode)
                {
                    case PnPOperationCode.NoOp:
                        return;
                    
                    //If the opcode is of type New row, row deleted or row updated, calling ToRowData method for further processing
                    case PnPOperationCode.NewRow:
                    case PnPOperationCode.RowDeleted:
                    case PnPOperationCode.RowUpdated:
                        ToRowData(obj);
                        break;
                    
                    //If the opcode is of type Column Updated, calling ToColumnData method for further processing
                    case PnPOperationCode.ColumnUpdated:
                        ToColumnData(obj);
                        break;
                    
                    //If the opcode is of type New Relationship or relationship deleted, calling ToRelationshipData for further processing
                    case PnPOperationCode.NewRelationship:
                    case PnPOperationCode.RelationshipDeleted:
                        ToRelationshipData(obj);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        // This function performs database operation based on the operation data sent from the source database.
        private void ToRowData(PnPOperationObject data)
        {
            PnPOperationCode operation = data.OpCode;
            PnPDatabase db = m_context.Context;

            // Deserializing the json data to create one object out of it
            PnPRowUpdatedData rowUpdatedData = JsonSerializer.Deserialize<PnPRowUpdatedData>((JsonElement)data.Data, new JsonSerializerOptions()
            {
                Converters = { new PnPRowUpdatedDataConverter() }
            });

            // Just in case the database doesn't have the table, just exit.
            String tableName = rowUpdatedData.TableName;
            if (!db.Tables.Contains(tableName))
                return;
            PnPTable t = db.Tables[tableName];

            int rowId = rowUpdatedData.RowId;

            bool tableUneraseRow = false;

            // Take the appropriate action for the called event type
            PnPTableRow row = null;

            // Try to locate a row with the appropriate table and row id.
            if (operation == PnPOperationCode.NewRow)
            {
                // For new rows, the row which was already created is located
                // and deleted again.
                row = (PnPTableRow)t.Rows.Find(rowId);
                if (row != null)
                {
                    row.Delete();
                    return; // The row is deleted.
                }
            }
            else
            {
                // For all other types, we need to locate a row that already exists
                // and update or delete that row.

                if (operation == PnPOperationCode.RowUpdated)
                {
                    row = (PnPTableRow)t.Rows.Find(rowId);
                    if (row == null)
                        return; // just exit, this row won't exist
                                // in our database.
                    row.BeginEdit();
                }
                else if (operation == PnPOperationCode.RowDeleted)
                {
                    // Called on row deletion, so we create
                    // a new row in the receiving database

                    row = (PnPTableRow)t.UneraseRow(rowId);
                    if (row != null)
                        tableUneraseRow = true;
                    else
                        row = (PnPTableRow)t.NewRow(rowId);
                }

                // Loop through the data in the UpDatedRowData list
                // and set them up in the target row.  We use
                // try to make sure we don't throw an exception on bad data.
                PnPTableRow targetRow = row;
                if (operation == PnPOperationCode.RowUpdated)
                {
                    try
                    {
                        foreach (string columnName in rowUpdatedData.Columnnames)
                        {
                            targetRow.SetPropertyValue(columnName, rowUpdatedData[columnName]);
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // The operation is RowDeleted:

                    // For every column which is neither an expression column
                    // nor an extension column, use SetPropertyValue to set the value here
                    // (a SerializationException is caught and ignored)
                    for (int i = 0; i < t.AllColumns.Count; i++)
                    {
                        PnPColumn col = t.AllColumns[i];

                        if (!col.IsExpression && !col.IsExtensionColumn)
                        {
                            try
                            {
                                targetRow.SetPropertyValue(col.Name, rowUpdatedData[col.Name] ?? System.DBNull.Value);
                            }
                            catch (System.Runtime.Serialization.SerializationException)
                            {
                            }
                        }
                    }
                }
                if (operation == PnPOperationCode.RowUpdated)
                {
                    row.EndEdit();
                    // Finished
                }
                else if (operation == PnPOperationCode.RowDeleted)
                {
                    if (tableUneraseRow)
                    {
                        PnPRowConstraintsCheckEventArgs e = new PnPRowConstraintsCheckEventArgs(targetRow, PnPRowAction.Add);
                        db.OnRowConstraintsCheck(e);
                        if (!e.Cancel)
                            t.AddRow(targetRow, true);
                    }
                    else
                    {
                        t.Rows.Add(row);
                        // Finished
                    }
                }
            }
        }
        
        private void ToColumnData(PnPOperationObject data)
        {
            // Called by a triggered ColumnUpdatedEvent.  This modifies individual items
            // within a row.

            // This method does not use a serialized PnPTableRow.  Instead, it
            // uses a specialized data record for this operation.

            PnPOperationCode operation = data.OpCode;

            // Deserializing the json data to create one object out of it
            PnPColumnOperationArgs args = JsonSerializer.Deserialize<PnPColumnOperationArgs>((JsonElement)data.Data);

            // Just exit if this is not a column update.
            if (operation != PnPOperationCode.ColumnUpdated)
                return;

            // Locate the table
            PnPDatabase db = m_context.Context;

            String tableName = args.TableName;
            if (!db.Tables.Contains(tableName))
                return;

            // Locate the column
            String colName = args.ColumnName;
            PnPTable t = db.Tables[tableName];

            if (!t.AllColumns.Contains(colName))
                return;

            // Locate the row
            int rowId = args.RowId;
            PnPTableRow row = (PnPTableRow)t.Rows.Find(rowId);

            // Change the column value for the row.
            row[colName] = args.ColumnValue ?? System.DBNull.Value;

            // Change the row state of the row (use raw information)
            if (args.RowState == DataRowState.Unchanged)
                row.AcceptChanges();
        }

        private void ToRelationshipData(PnPOperationObject data)
        {
            // Called by a triggered relationship event.  This adds or removes
            // a relationship.
            PnPOperationCode operation = data.OpCode;
            PnPDatabase db = m_context.Context;

            // Deserializing the json data to create one object out of it
            PnPRelationshipOperationArgs args = JsonSerializer.Deserialize<PnPRelationshipOperationArgs>((JsonElement)data.Data, new JsonSerializerOptions()
            {
                Converters = { new PnPRelationshipOperationArgsConverter() }
            });

            // Just exit if the relationship type is unknown.
            String relationshipTypeName = args.RelationshipTypeName;
            if (!db.RelationshipTypes.Contains(relationshipTypeName))
                return;

            // Locate the relationship type
            PnPRelationshipType rt = db.RelationshipTypes[relationshipTypeName];

            // Locate the relationship
            int relationshipId = args.RelationshipId;
            PnPRelationship rel = null;

            if (operation == PnPOperationCode.NewRelationship)
            {
                // For new relationships, the relationship which was already created
                // is located and deleted again.
                rel = rt.Relationships.Find(relationshipId);
                if (rel != null)
                {
                    rel.Delete();
                    return; // we're done here...
                }
            }
            else if (operation == PnPOperationCode.RelationshipDeleted)
            {
                // Called on relationship deletion, so we create
                // a new relationship in the receiving database

                rel = rt.UneraseRelationship(relationshipId);
                if (rel == null)
                {
                    // Build a set of roles to pass in
                    List<KeyValuePair<String, int>> roleSet = new List<KeyValuePair<string, int>>();
                    //  args.Roles we need the rows for the given row id
                    bool rolesFulfilled = true;
                    foreach (PnPRoleType role in rt.RoleTypes)
                    {
                        int rowid = args.Roles[role.Name];
                        if (!db.RowExists(rowid))
                        {
                            rolesFulfilled = false;
                            break;
                        }

                        roleSet.Add(new KeyValuePair<String, int>(role.Name, rowid));
                    }

                    if (rolesFulfilled)
                    {
                        rel = rt.CreateRelationship(roleSet.ToArray());

                        // Get the properties back from the update event...
                        foreach (PnPRelationshipProperty prop in rt.Properties)
                        {
                            rel.PropertyValues[prop.Name] = args.Properties[prop.Name];
                        }

                        // Sync the dates and Guid
                        rel.RelationshipGuid = args.RelationshipIdGuid;
                        rel.Timestamp = args.RelationshipIdTimestamp;

                        rt.AddRelationship(relationshipId, rel);
                    }
                }
            }
        }
    }

    public class PnPOperationObject
    {
        // Getter and Setter properties.
        public PnPOperationCode OpCode { get; set; }
        public Object Data { get; set; }
    }
}
