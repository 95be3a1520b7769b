// Stand-in for the AutoCAD host (Autodesk.AutoCAD.ApplicationServices: Application, DocumentCollection,
// Document, DocumentLock): a host with no drawing open, its system variables kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly DocumentCollection s_docs = new DocumentCollection();
        private static readonly Interop.AcadApplication s_acad = new Interop.AcadApplication();
        private static readonly Dictionary<string, object> s_sysvars =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "FILEDIA", (short)1 } };

        public static DocumentCollection DocumentManager => s_docs;

        public static object AcadApplication => s_acad;

        public static object GetSystemVariable(string name)
        {
            object value;
            if (!s_sysvars.TryGetValue(name, out value))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            return value;
        }

        public static void SetSystemVariable(string name, object value) { s_sysvars[name] = value; }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> m_docs = new List<Document>();

        internal DocumentCollection() { }

        public int Count => m_docs.Count;

        public Document MdiActiveDocument { get; set; }

        public IEnumerator GetEnumerator() => m_docs.GetEnumerator();
    }

    public sealed class Document
    {
        private readonly Editor m_editor = new Editor();

        internal Document(string name, Database db, bool readOnly)
        {
            Name = name;
            Database = db;
            IsReadOnly = readOnly;
            AcadDocument = new Interop.AcadDocument(this);
        }

        public string Name { get; }
        public bool IsReadOnly { get; }
        public Database Database { get; }
        public Editor Editor => m_editor;
        public object AcadDocument { get; }

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// Only writes the command text to the editor, whereas AutoCAD queues it to run as a
        /// command.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            m_editor.WriteMessage(command);
        }
    }

    /// <summary>
    /// Locks nothing and has an empty Dispose, whereas AutoCAD's lock holds the document until it
    /// is disposed.
    /// </summary>
    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }

        public void Dispose() { }
    }
}
