/*
 * Callback signature for row constraint checks, with PnPRowConstraintsCheckEventArgs as its
 * payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPRowConstraintsCheckEventHandler(object sender, PnPRowConstraintsCheckEventArgs e);
}
