/*
 * Callback signature for row-updated notifications that carries ADO.NET's RowUpdatedEventArgs from
 * System.Data.Common.
 */
using System.Data.Common;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	public delegate void PnPRowUpdatedEventHandler(object sender, RowUpdatedEventArgs e);
}
