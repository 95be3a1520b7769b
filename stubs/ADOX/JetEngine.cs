// Stands in for the Windows COM library JRO (Jet and Replication Objects, interop assembly "JRO"),
// which compacts Jet database files: only what PnPJetDbEngine calls. On Windows it drives the
// registered COM class by its ProgID; elsewhere Jet does not exist and the call says so.
namespace JRO
{
    public class JetEngine
    {
        public void CompactDatabase(string SourceConnection, string Destconnection)
        {
            ADOX.ComCall.Invoke("JRO.JetEngine", "CompactDatabase", SourceConnection, Destconnection);
        }
    }
}
