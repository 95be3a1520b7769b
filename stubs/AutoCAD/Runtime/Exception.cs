// Stand-in for the AutoCAD host (Autodesk.AutoCAD.Runtime.Exception and ErrorStatus): the exception
// the host throws with an error status.
namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Members number from 0, unlike AutoCAD's ErrorStatus codes.
    /// </summary>
    public enum ErrorStatus
    {
        InvalidInput,
        KeyNotFound,
        FileNotFound,
        NoDatabase,
        DwgNeedsRecovery,
        NotOpenForWrite,
        WasErased
    }

    public class Exception : System.Exception
    {
        private readonly ErrorStatus m_status;

        public Exception(ErrorStatus status) : base(status.ToString()) { m_status = status; }

        public ErrorStatus ErrorStatus => m_status;
    }
}
