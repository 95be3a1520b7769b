// Stands in for the Windows COM library ADOX (Microsoft ADO Ext. for DDL and Security, interop
// assembly "ADOX"): only what PnPJetDbEngine calls. On Windows it drives the registered COM class
// by its ProgID; elsewhere Jet does not exist and Create says so.
using System;
using System.Reflection;

namespace ADOX
{
    public interface Catalog
    {
        object Create(string ConnectString);
    }

    public class CatalogClass : Catalog
    {
        public object Create(string ConnectString)
        {
            return ComCall.Invoke("ADOX.Catalog", "Create", ConnectString);
        }
    }

    internal static class ComCall
    {
        // Creates the COM object registered under progId and calls method on it.
        internal static object Invoke(string progId, string method, params object[] args)
        {
            Type type = Type.GetTypeFromProgID(progId);
            if (type == null)
                throw new PlatformNotSupportedException(progId + " (Jet) exists only on Windows");
            object obj = Activator.CreateInstance(type);
            return type.InvokeMember(method, BindingFlags.InvokeMethod, null, obj, args);
        }
    }
}
