// Stand-in for the AutoCAD host (Autodesk.AutoCAD.DatabaseServices: TransactionManager, Transaction,
// OpenMode, DBObject): objects are opened straight from the in-memory database; changes apply at once.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public class TransactionManager
    {
        private readonly Database m_db;

        internal TransactionManager(Database db) { m_db = db; }

        public Transaction StartTransaction() => new Transaction(m_db);
    }

    public class Transaction : IDisposable
    {
        private readonly Database m_db;

        internal Transaction(Database db) { m_db = db; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        /// <summary>
        /// openErased is ignored here, while AutoCAD throws when an erased object is opened with it
        /// false.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            DBObject obj = m_db.GetObject(id);
            obj.IsWriteEnabled = mode == OpenMode.ForWrite;
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() { }

        /// <summary>
        /// Does nothing here, while AutoCAD aborts an uncommitted transaction when it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class DBObject
    {
        public ObjectId ObjectId { get; private set; }
        public Database Database { get; private set; }
        internal Handle Handle { get; private set; }
        public bool IsWriteEnabled { get; internal set; } = true;

        internal void Attach(Database db, ObjectId id, Handle handle)
        {
            Database = db;
            ObjectId = id;
            Handle = handle;
        }

        public void UpgradeOpen() { IsWriteEnabled = true; }

        internal void AssertWriteEnabled()
        {
            if (!IsWriteEnabled)
                throw new Runtime.Exception(ErrorStatus.NotOpenForWrite);
        }
    }
}
