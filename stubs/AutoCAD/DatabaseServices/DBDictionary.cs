// Stand-in for the AutoCAD host (Autodesk.AutoCAD.DatabaseServices: DBDictionary, Xrecord, ResultBuffer,
// TypedValue, DxfCode, BlockTable, BlockTableRecord): the named objects and blocks of a drawing, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Only Text is defined here; AutoCAD's DxfCode has many more members.
    /// </summary>
    public enum DxfCode
    {
        Text = 1
    }

    /// <summary>
    /// Unlike AutoCAD's DBDictionary, this stub cannot be enumerated by callers; its entries are
    /// exposed only internally.
    /// </summary>
    public class DBDictionary : DBObject
    {
        private readonly SortedDictionary<string, ObjectId> m_entries =
            new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        internal IEnumerable<KeyValuePair<string, ObjectId>> Entries => m_entries;

        public bool Contains(string entryName) => m_entries.ContainsKey(entryName);

        public ObjectId GetAt(string entryName)
        {
            ObjectId id;
            if (!m_entries.TryGetValue(entryName, out id))
                throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            return id;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            AssertWriteEnabled();
            ObjectId id = newValue.ObjectId.IsNull ? Database.AddObject(newValue) : newValue.ObjectId;
            m_entries[searchKey] = id;
            return id;
        }

        public ObjectId Remove(string entryName)
        {
            AssertWriteEnabled();
            ObjectId id = GetAt(entryName);
            m_entries.Remove(entryName);
            return id;
        }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer
    {
        private readonly List<TypedValue> m_values;

        public ResultBuffer(params TypedValue[] values) { m_values = new List<TypedValue>(values); }

        public TypedValue[] AsArray() => m_values.ToArray();
    }

    public class BlockTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> m_records = new List<ObjectId>();

        /// <summary>
        /// Internal here, while AutoCAD's BlockTable.Add is public.
        /// </summary>
        internal ObjectId Add(BlockTableRecord value)
        {
            ObjectId id = value.ObjectId.IsNull ? Database.AddObject(value) : value.ObjectId;
            m_records.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => m_records.GetEnumerator();
    }

    public class BlockTableRecord : DBObject
    {
        public string Name { get; set; }
        public string PathName { get; set; }
        public bool IsFromExternalReference { get; internal set; }
        public bool IsFromOverlayReference { get; internal set; }
    }
}
