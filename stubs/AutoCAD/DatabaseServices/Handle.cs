// Stand-in for the AutoCAD host (Autodesk.AutoCAD.DatabaseServices.Handle): the number of an object in its drawing.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Handle
    {
        public Handle(long value) { Value = value; }

        public long Value { get; }
    }
}
