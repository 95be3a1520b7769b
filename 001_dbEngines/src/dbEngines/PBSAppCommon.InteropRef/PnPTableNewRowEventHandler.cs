using System;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Delegate declaration.
	/// </summary>
	public delegate void PnPTableNewRowEventHandler(object sender, PnPTableNewRowEventArgs e);
}
