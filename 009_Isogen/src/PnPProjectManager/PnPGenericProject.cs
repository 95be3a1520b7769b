/*
 * Defines the contract that rules and operators evaluate against: a context that reads, writes and
 * checks variables and checks tables. It also provides two events through which implementations
 * report a failed read or write with its status and variable. Raising either event with no handler
 * attached does nothing.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
  public class VariableOperationFailedEventArgs : System.EventArgs
  {
    public VariableOperationStatus Status;
    public PnPVariable Variable;

    public VariableOperationFailedEventArgs(VariableOperationStatus s, PnPVariable v)
    {
      Status = s;
      Variable = v;
    }
  }

  public abstract class PnPExecuteContext
  {
    public abstract object GetVariableValue(PnPVariable prop);
    public abstract void SetVariableValue(PnPVariable prop, object val);
    public abstract void ValidateVariable(PnPVariable prop);
    public abstract void ValidateTable(string tabname);

    public event GetVariableValueFailedHandler GetVariableValueFailed;
    public event GetVariableValueFailedHandler SetVariableValueFailed;

    public void OnGetVariableValueFailed(VariableOperationFailedEventArgs e)
    {
      if (GetVariableValueFailed != null)
      {
        GetVariableValueFailed(this, e);
      }
    }

    public void OnSetVariableValueFailed(VariableOperationFailedEventArgs e)
    {
      if (SetVariableValueFailed != null)
      {
        SetVariableValueFailed(this, e);
      }
    }
  }
}
