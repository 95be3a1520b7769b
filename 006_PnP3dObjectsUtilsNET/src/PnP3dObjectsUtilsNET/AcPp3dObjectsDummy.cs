/*
 * Turns a pointer to a native object id into a managed ObjectId by reading its stored value;
 * ProjectUnits has no members.
 */
using System;

namespace Autodesk.ProcessPower.AcPp3dObjectsUtils
{
    public class Runtime
    {
        public static unsafe Autodesk.AutoCAD.DatabaseServices.ObjectId AcDbObjectIdToObjectId(AcDbObjectId* objId)
        {
            Autodesk.AutoCAD.DatabaseServices.ObjectId objectId;

            // Reads the first 8 bytes at objId as a 64-bit value and wraps it as the handle for
            // the ObjectId.
            IntPtr val = new IntPtr(*(long*)objId);
            objectId = new Autodesk.AutoCAD.DatabaseServices.ObjectId(val);

            return objectId;
        }
    }

    public class ProjectUnits
    {
    }
}
