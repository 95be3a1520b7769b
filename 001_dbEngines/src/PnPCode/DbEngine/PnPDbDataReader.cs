/*
 * Wraps a DbDataReader together with the IDbCommand that produced it, forwarding reads to the
 * inner reader and tying the command's lifetime to it. Close, and Dispose through it, closes and
 * disposes the inner reader, then disposes the command, nulling both fields. After that, IsClosed,
 * HasRows, Read, NextResult, Depth, RecordsAffected, GetSchemaTable and GetEnumerator return
 * neutral values, while column accessors and async methods dereference m_reader directly and need
 * it still open.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{

public sealed class PnPDbDataReader : DbDataReader
{
	/// <summary>
	/// The wrapper owns both arguments: Close disposes the reader and the command, so callers
	/// release them by closing this reader.
	/// </summary>
	public PnPDbDataReader(IDbCommand command, DbDataReader reader)
	{
		m_command = command;
		m_reader = reader;
	}

	protected override void Dispose(bool disposing)
	{
		// Calling Close more than once does nothing extra, because Close checks each field for
		// null before releasing it.
		if( disposing ) Close();
	}

	public override int Depth
	{
		get { if (m_reader != null) return (m_reader.Depth); return (0); }
	}

	public override bool IsClosed
	{
		// A null m_reader means Close has already run, so it counts as closed.
		get { return ( m_reader == null || m_reader.IsClosed ); }
	}

	public override bool HasRows
	{
		get { return ( m_reader != null && m_reader.HasRows ); }
	}

	public override int RecordsAffected
	{
		get { if (m_reader != null) return (m_reader.RecordsAffected); return (0); }
	}

	/// <summary>
	/// The inner reader is released before the command is disposed, and each field is nulled
	/// afterwards so later calls skip it.
	/// </summary>
	public override void Close()
	{
		if (m_reader != null)
		{
			// The IsClosed check avoids closing an already closed reader; Dispose runs either way.
			if (!m_reader.IsClosed) m_reader.Close();

            m_reader.Dispose();

            m_reader = null;
		}

		if (m_command != null)
		{
			m_command.Dispose();
		    m_command = null;
		}
	}

	public override IEnumerator GetEnumerator()
	{
		// Returns null rather than an empty enumerator after Close, so callers must check for
		// null.
		if (m_reader != null) return (m_reader.GetEnumerator());
		return (null);
	}

	protected override DbDataReader GetDbDataReader(int ordinal)
	{
		// Nested readers from GetData come back unwrapped and are not released by this wrapper's
		// Close.
		return (m_reader.GetData(ordinal));
	}

	public override Stream GetStream(int ordinal)
	{
		return (m_reader.GetStream(ordinal));
	}

	public override TextReader GetTextReader(int ordinal)
	{
		return (m_reader.GetTextReader(ordinal));
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public override Type GetProviderSpecificFieldType(int ordinal)
	{
		return (m_reader.GetProviderSpecificFieldType(ordinal));
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public override object GetProviderSpecificValue(int ordinal)
	{
		return (m_reader.GetProviderSpecificValue(ordinal));
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public override int GetProviderSpecificValues(object[] values)
	{
		return (m_reader.GetProviderSpecificValues(values));
	}

	public override DataTable GetSchemaTable()
	{
		if (m_reader != null) return (m_reader.GetSchemaTable());
		return (null);
	}

	public override bool NextResult()
	{
		// Read and NextResult return false after Close instead of throwing, so read loops end
		// normally.
		return ( m_reader != null && m_reader.NextResult() );
	}

	public override System.Threading.Tasks.Task<bool> NextResultAsync(System.Threading.CancellationToken cancellationToken)
	{
		// Unlike NextResult, this has no null check; like ReadAsync, it must only be called before
		// Close.
		return (m_reader.NextResultAsync(cancellationToken));
	}

	public override bool Read()
	{
		return ( m_reader != null && m_reader.Read() );
	}

	public override System.Threading.Tasks.Task<bool> ReadAsync(System.Threading.CancellationToken cancellationToken)
	{
		return (m_reader.ReadAsync(cancellationToken));
	}

	public override object this[int i]
	{
		// These accessors forward unchanged, so bad ordinals, unknown names and DBNull values
		// raise whatever the inner reader raises.
		get { return (m_reader[i]); }
	}

	public override object this[string name]
	{
		get { return (m_reader[name]); }
	}

	public override int FieldCount
	{
		get { return (m_reader.FieldCount); }
	}

	public override int VisibleFieldCount
	{
		get { return (m_reader.VisibleFieldCount); }
	}

	public override Boolean GetBoolean(int i)
	{
		return (m_reader.GetBoolean(i));
	}

	public override Byte GetByte(int i)
	{
		return (m_reader.GetByte(i));
	}

	public override Int64 GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
	{
		return (m_reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length));
	}

	public override Char GetChar(int i)
	{
		return (m_reader.GetChar(i));
	}

	public override Int64 GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
	{
		return (m_reader.GetChars(i, fieldoffset, buffer, bufferoffset, length));
	}

	public override String GetDataTypeName(int i)
	{
		return (m_reader.GetDataTypeName(i));
	}

	public override DateTime GetDateTime(int i)
	{
		return (m_reader.GetDateTime(i));
	}

	public override Decimal GetDecimal(int i)
	{
		return (m_reader.GetDecimal(i));
	}

	public override Double GetDouble(int i)
	{
		return (m_reader.GetDouble(i));
	}

	public override Type GetFieldType(int i)
	{
		return (m_reader.GetFieldType(i));
	}

	public override Single GetFloat(int i)
	{
		return (m_reader.GetFloat(i));
	}

	public override Guid GetGuid(int i)
	{
		return (m_reader.GetGuid(i));
	}

	public override Int16 GetInt16(int i)
	{
		return (m_reader.GetInt16(i));
	}

	public override Int32 GetInt32(int i)
	{
		return (m_reader.GetInt32(i));
	}

	public override Int64 GetInt64(int i)
	{
		return (m_reader.GetInt64(i));
	}

	public override string GetName(int i)
	{
		return (m_reader.GetName(i));
	}

	public override int GetOrdinal(String name)
	{
		return (m_reader.GetOrdinal(name));
	}

	public override String GetString(int i)
	{
		return (m_reader.GetString(i));
	}

	public override Object GetValue(int i)
	{
		return (m_reader.GetValue(i));
	}

	public override T GetFieldValue<T>(int ordinal)
	{
		return (m_reader.GetFieldValue<T>(ordinal));
	}

	public override System.Threading.Tasks.Task<T> GetFieldValueAsync<T>(int ordinal, System.Threading.CancellationToken cancellationToken)
	{
		return (m_reader.GetFieldValueAsync<T>(ordinal, cancellationToken));
	}

	public override int GetValues(Object[] values)
	{
		return (m_reader.GetValues(values));
	}

	public override Boolean IsDBNull(Int32 i)
	{
		return (m_reader.IsDBNull(i));
	}

	public override System.Threading.Tasks.Task<bool> IsDBNullAsync(int ordinal, System.Threading.CancellationToken cancellationToken)
	{
		return (m_reader.IsDBNullAsync(ordinal, cancellationToken));
	}

	internal IDbCommand m_command;
	internal DbDataReader m_reader;
}

}
