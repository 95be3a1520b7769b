/*
 * Keeps the user's column order for data grids and saves it to or loads it from XML. A document
 * holds views keyed by type, each view holds nodes keyed by name, and each node holds columns with
 * a display index; all keys match without regard to case. SaveColumnOrder on the document finds or
 * creates the view, the view finds or creates the node, and the node stores the given column list
 * sorted by display index. XmlSerializer writes and reads the whole tree through the file, stream
 * and text-writer methods.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.IO;


namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// One grid column with its position; the name is written as the Name attribute and the index
    /// as the DisplayIndex attribute.
    /// </summary>
    public class DataGridPersistColumn
    {
        private string m_ColumnName;
        private int m_DisplayIndex;

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create the object before it sets the
        /// properties.
        /// </summary>
        public DataGridPersistColumn()
        {
            m_ColumnName = string.Empty;
            m_DisplayIndex = 0;
        }

        public DataGridPersistColumn(string name, int index)
        {
            m_ColumnName = name;
            m_DisplayIndex = index;
        }

        [XmlAttribute("Name")]
        public string ColumnName
        {
            get { return m_ColumnName; }
            set { m_ColumnName = value; }
        }

        [XmlAttribute()]
        public int DisplayIndex
        {
            get { return m_DisplayIndex; }
            set { m_DisplayIndex = value; }
        }

        /// <summary>
        /// Two columns are equal when their names match ignoring case; the display index does not
        /// count, so Tag at 0 equals TAG at 3.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (GetType() != obj.GetType())
                return false;

            DataGridPersistColumn castObj = (DataGridPersistColumn)obj;
            if (string.Compare(m_ColumnName, castObj.ColumnName, true) != 0)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class PnPDataGridColumnComparer : IComparer
    {
        /// <summary>
        /// Orders columns by ascending display index: x at 2 and y at 5 gives -3, so x sorts first.
        /// Any item that is not a DataGridPersistColumn makes the cast throw, and that pair then
        /// compares as equal.
        /// </summary>
        public int Compare(Object x, Object y)
        {
            try
            {
                int returnVal = (((DataGridPersistColumn)x).DisplayIndex -
                                 ((DataGridPersistColumn)y).DisplayIndex);
                return returnVal;
            }
            catch (Exception) { }

            return 0;
        }
    }

    /// <summary>
    /// Column order of one named node inside a view.
    /// </summary>
    public class DataGridPersistNode
    {
        private string m_NodeName;
        private ArrayList m_arrColumns;

        public DataGridPersistNode()
        {
            m_arrColumns = new ArrayList();
            m_NodeName = string.Empty;
        }

        public DataGridPersistNode(string nodeName)
        {
            m_arrColumns = new ArrayList();
            m_NodeName = nodeName;
        }

        [XmlAttribute("Name")]
        public string NodeName
        {
            get { return m_NodeName; }
            set { m_NodeName = value; }
        }
    
        /// <summary>
        /// The list is written as a DataGridColumns element with one DataGridColumn child per
        /// entry, and the item type tells the serializer what to read back.
        /// </summary>
        [XmlArray("DataGridColumns")]
        [XmlArrayItem("DataGridColumn", typeof(DataGridPersistColumn))]
        public ArrayList ColumnsArray
        {
            get { return m_arrColumns; }
            set { m_arrColumns = value; }
        }

        /// <summary>
        /// Keeps the caller's list itself rather than a copy and sorts it in place, so the caller
        /// sees its own list reordered; a null list is stored as is, and lists of zero or one item
        /// need no sort.
        /// </summary>
        public void SaveColumnOrder(ArrayList colorder)
        {
            m_arrColumns = colorder;

            if (m_arrColumns != null && m_arrColumns.Count > 1)
            {
                PnPDataGridColumnComparer comparer = new PnPDataGridColumnComparer();
                m_arrColumns.Sort(comparer);
            }
        }

        /// <summary>
        /// Equality uses only the node name, ignoring case and the columns.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (GetType() != obj.GetType())
                return false;

            DataGridPersistNode castObj = (DataGridPersistNode)obj;
            if (string.Compare(m_NodeName, castObj.NodeName, true) != 0)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class DataGridPersistView
    {
        private string m_ViewType;
        private ArrayList m_arrNodes;

        public DataGridPersistView()
        {
            m_ViewType = string.Empty;
            m_arrNodes = new ArrayList();
        }

        public DataGridPersistView(string type)
        {
            m_ViewType = type;
            m_arrNodes = new ArrayList();
        }

        [XmlAttribute("Type")]
        public string ViewType
        {
            get { return m_ViewType; }
            set { m_ViewType = value; }
        }
        
        [XmlArray("DataGridNodes")]
        [XmlArrayItem("DataGridNode", typeof(DataGridPersistNode))]
        public ArrayList NodesArray
        {
            get { return m_arrNodes; }
            set { m_arrNodes = value; }
        }

        /// <summary>
        /// Kept out of the XML; finds the first node whose name matches ignoring case, or returns
        /// null.
        /// </summary>
        [XmlIgnore]
        public DataGridPersistNode this[string name]
        {
            get
            {
                foreach (DataGridPersistNode column in NodesArray)
                {
                    if (string.Compare(column.NodeName, name, true) == 0)
                        return column;
                }

                return null;
            }
        }

        /// <summary>
        /// Finds or adds the node for this name, then replaces that node's columns, so saving twice
        /// under the same name keeps one node.
        /// </summary>
        public void SaveColumnOrder(ArrayList colorder, string classname)
        {
            DataGridPersistNode colOrderNode = this[classname];

            if (colOrderNode == null)
            {
                colOrderNode = new DataGridPersistNode(classname);
                m_arrNodes.Add(colOrderNode);
            }

            colOrderNode.SaveColumnOrder(colorder);
        }
    }

    /// <summary>
    /// Root of the saved XML, written as a PnPDataGridColumnOrder element.
    /// </summary>
    [XmlRoot("PnPDataGridColumnOrder", IsNullable = false)]
    public class PnPDataGridColumnPersist
    {
        private ArrayList m_arrViews;

        public PnPDataGridColumnPersist()
        {
            m_arrViews = new ArrayList();
        }

        [XmlArray("DataGridViews")]
        [XmlArrayItem("DataGridView", typeof(DataGridPersistView))]
        public ArrayList ViewsArrays
        {
            get { return m_arrViews; }
            set { m_arrViews = value; }
        }

        [XmlIgnore]
        public DataGridPersistView this[string viewType]
        {
            get
            {
                foreach (DataGridPersistView view in ViewsArrays)
                {
                    if (string.Compare(view.ViewType, viewType, true) == 0)
                        return view;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns null when either the view or the node is missing, so a caller with no saved
        /// order gets null rather than an empty node.
        /// </summary>
        public DataGridPersistNode GetColumnOrderNode(string viewType, string nodeName)
        {
            DataGridPersistView viewNode = this[viewType];
            if (viewNode == null)
                return null;

            return viewNode[nodeName];
        }

        /// <summary>
        /// Returns the existing view when one matches ignoring case, otherwise adds and returns a
        /// new one.
        /// </summary>
        public DataGridPersistView AddView(string controlType)
        {
            DataGridPersistView viewOrderNode = this[controlType];

            if (viewOrderNode == null)
            {
                viewOrderNode = new DataGridPersistView(controlType);
                m_arrViews.Add(viewOrderNode);
            }

            return viewOrderNode;
        }

        public void SaveColumnOrder(ArrayList colorder, string viewType, string name)
        {
            // A null or empty list returns before any view or node is created, so nothing empty
            // gets saved.
            if (colorder == null || colorder.Count == 0)
                return;

            DataGridPersistView viewNode = AddView(viewType);
            if (viewNode == null)
                return;

            viewNode.SaveColumnOrder(colorder, name);
        }

        public void ToXmlFile(string filename)
        {
            // StreamWriter writes UTF-8 and overwrites any existing file at this path.
            StreamWriter writer = new StreamWriter(filename);
            ToXmlTextWriter(writer);
            writer.Close();
        }

        public void ToXmlStream(Stream stream)
        {
            StreamWriter writer = new StreamWriter(stream);
            ToXmlTextWriter(writer);
        }

        public void ToXmlTextWriter(TextWriter writer)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PnPDataGridColumnPersist));
            serializer.Serialize(writer, this);
        }

        public static PnPDataGridColumnPersist FromXmlFile(string filename)
        {
            PnPDataGridColumnPersist persist = null;
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(filename);
                persist = PnPDataGridColumnPersist.FromXmlTextReader(reader);
            }
            finally
            {
                // Closing the reader also closes the file, even when deserializing throws; the
                // exception still reaches the caller.
                if (reader != null) reader.Close();
            }

            return persist;
        }

        public static PnPDataGridColumnPersist FromXmlStream(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);

            PnPDataGridColumnPersist persist = null;
            try
            {
                persist = PnPDataGridColumnPersist.FromXmlTextReader(reader);
            }
            finally
            {
                // Closing the reader also closes the stream passed in.
                reader.Close();
            }

            return persist;
        }

        /// <summary>
        /// Deserializes the whole tree; malformed XML surfaces as the serializer's
        /// InvalidOperationException.
        /// </summary>
        public static PnPDataGridColumnPersist FromXmlTextReader(TextReader reader)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PnPDataGridColumnPersist));
            return (PnPDataGridColumnPersist)serializer.Deserialize(reader);
        }
    }
}
