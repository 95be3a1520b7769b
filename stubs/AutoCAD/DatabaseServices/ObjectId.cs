// Stand-in for the AutoCAD host (Autodesk.AutoCAD.DatabaseServices.ObjectId): not a CAD system,
// only the plain id value that the Plant libraries call, unique among the drawings open at once; its database is
// the one holding it, its handle the number its object keeps in that drawing (and in the drawing's file).
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly IntPtr m_id;

        public ObjectId(IntPtr id) { m_id = id; }

        public static ObjectId Null => new ObjectId(IntPtr.Zero);
        public bool IsNull => m_id == IntPtr.Zero;
        public bool IsValid => m_id != IntPtr.Zero;
        public Handle Handle => Database?.GetObject(this).Handle ?? new Handle(0);
        public Database Database
        {
            get
            {
                foreach (Database db in Runtime.DisposableWrapper.LiveWrappers<Database>())
                    if (db.Holds(this))
                        return db;
                return null;
            }
        }

        public bool Equals(ObjectId other) => m_id == other.m_id;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => m_id.GetHashCode();
        public override string ToString() => "(" + m_id.ToInt64() + ")";
        public static bool operator ==(ObjectId a, ObjectId b) => a.m_id == b.m_id;
        public static bool operator !=(ObjectId a, ObjectId b) => a.m_id != b.m_id;
    }
}
