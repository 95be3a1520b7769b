// Stand-in for the AutoCAD host (Autodesk.AutoCAD.Interop.AcadApplication / AcadDocument, the COM
// objects): the install directory is the program's base directory, where the build copies the support
// files (ProjectPartRegistry.xml, templates).
using System;

namespace Autodesk.AutoCAD.Interop
{
    public class AcadApplication
    {
        public string Path => System.IO.Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar);
    }

    public class AcadDocument
    {
        private readonly ApplicationServices.Document m_doc;

        internal AcadDocument(ApplicationServices.Document doc) { m_doc = doc; Saved = true; }

        public bool Saved { get; internal set; }

        public void Save()
        {
            m_doc.Database.SaveAs(m_doc.Name, DatabaseServices.DwgVersion.AC1024);
            Saved = true;
        }
    }
}
