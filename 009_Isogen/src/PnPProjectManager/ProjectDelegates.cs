/*
 * Declares the handler delegate types for project events, each taking the sender as object plus an
 * event-specific argument object.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
    public delegate void AddOrRemoveDrawingEventHandler(object sender, AddOrRemoveDrawingEventArgs args);

    public delegate void DrawingToBeRemovedEventHandler(object sender, DrawingToBeRemovedEventArgs args);

    /// <summary>
    /// Get and set failures share VariableOperationFailedEventArgs, so one handler method can serve
    /// both events.
    /// </summary>
    public delegate void GetVariableValueFailedHandler(object sender, VariableOperationFailedEventArgs e);

    public delegate void SetVariableValueFailedHandler(object sender, VariableOperationFailedEventArgs e);

    public delegate void PnPObjectPropertyEventHandler(object sender, PnPObjectPropertyEventArgs e);

    public delegate void PnPProjectAuditionEventHandler(object sender, PnPProjectAuditionEventArgs e);
}
