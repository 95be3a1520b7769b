/*
 * Event data holding a drawing's integer id and its AutoCAD database, both readonly and set only
 * by the constructor.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	public class DrawingToBeRemovedEventArgs
	{
		public readonly int DwgId;
		public readonly Autodesk.AutoCAD.DatabaseServices.Database DwgDb;

		public DrawingToBeRemovedEventArgs(int dwgId, Autodesk.AutoCAD.DatabaseServices.Database dwgDb)
		{
			DwgId = dwgId;
			DwgDb = dwgDb;
		}
	}
}
