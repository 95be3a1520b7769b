using Autodesk.ProcessPower.DataObjects;
using System;
using System.Collections.Generic;
using System.IO;

namespace ProcessPower.Tests
{
    // A test class's own temp folder, deleted after each test, and links to SQLite data caches in it.
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps concurrent tests from sharing a folder. The "N" format
        /// drops the hyphens.
        /// </summary>
        protected readonly string m_dir = Path.Combine(Path.GetTempPath(), "pnptest_" + Guid.NewGuid().ToString("N"));
        // databases opened with a persistent cache; their cache files, kept in the user's folder, are deleted too
        protected readonly List<Guid> m_cached = new List<Guid>();

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh folder.
        /// </summary>
        protected TempFolderTest() { Directory.CreateDirectory(m_dir); }

        public virtual void Dispose()
        {
            foreach (Guid dbid in m_cached)
                foreach (string file in CacheFiles(dbid))
                    File.Delete(file);
            // Cleanup errors, such as a file still held open, are swallowed so they never fail the
            // test.
            try { Directory.Delete(m_dir, true); } catch { }
        }

        protected static string[] CacheFiles(Guid dbid)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "PnPPersistentCache");
            // Matches files named "<dbid>_*.plc"; no cache folder means nothing to delete.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, dbid + "_*.plc") : new string[0];
        }

        protected PnPDatabaseLink Link(string name)
        {
            PnPDatabaseLink link = new PnPDatabaseLink();
            link.DatabaseEngine = PnPDatabase.SQLiteEngineClass;
            link.Name = Path.Combine(m_dir, name);
            link.Add("Data Source", link.Name);
            return link;
        }
    }
}
