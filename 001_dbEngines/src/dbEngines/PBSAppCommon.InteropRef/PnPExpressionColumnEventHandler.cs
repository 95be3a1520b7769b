/*
 * Callback signature for expression-column events, in the usual sender-plus-arguments shape.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPExpressionColumnEventHandler(object sender, PnPExpressionColumnEventArgs e);
}
