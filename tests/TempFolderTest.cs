using Autodesk.ProcessPower.DataObjects;
using System;
using System.IO;

namespace ProcessPower.Tests
{
    // A test class's own temp folder, deleted after each test, and links to SQLite data caches in it.
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string m_dir = Path.Combine(Path.GetTempPath(), "pnptest_" + Guid.NewGuid().ToString("N"));

        protected TempFolderTest() { Directory.CreateDirectory(m_dir); }

        public virtual void Dispose() { try { Directory.Delete(m_dir, true); } catch { } }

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
