namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// A property of the project (a column of the PnPProject table) under a category.
    /// </summary>
    public class ProjectProperty
    {
        private string m_category;
        private string m_name;
        private string m_displayName;
        private string m_description;

        public ProjectProperty() { }

        public ProjectProperty(string category, string name)
        {
            m_category = category;
            m_name = name;
        }

        public ProjectProperty(string category, string name, string displayName, string description)
            : this(category, name)
        {
            m_displayName = displayName;
            m_description = description;
        }

        public string Category { get { return m_category; } set { m_category = value; } }
        public string Name { get { return m_name; } set { m_name = value; } }
        public string DisplayName { get { return m_displayName; } set { m_displayName = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }
    }

    /// <summary>
    /// A property of the drawings (a column of the PnPDrawings table) under a category.
    /// </summary>
    public class DrawingProperty : ProjectProperty
    {
        public DrawingProperty() { }

        public DrawingProperty(string category, string name) : base(category, name) { }

        public DrawingProperty(string category, string name, string displayName, string description)
            : base(category, name, displayName, description) { }
    }

    /// <summary>
    /// A category of project properties.
    /// </summary>
    public class ProjectCategory
    {
        private string m_name;
        private string m_displayName;

        public ProjectCategory(string name, string displayName)
        {
            m_name = name;
            m_displayName = displayName;
        }

        public string Name { get { return m_name; } set { m_name = value; } }
        public string DisplayName { get { return m_displayName; } set { m_displayName = value; } }
    }

    /// <summary>
    /// A category of drawing properties.
    /// </summary>
    public class DrawingCategory : ProjectCategory
    {
        public DrawingCategory(string name, string displayName) : base(name, displayName) { }
    }

    /// <summary>
    /// A name/value property kept for one drawing in the project file.
    /// </summary>
    public class DrawingCustomProperty
    {
        private string m_name;
        private string m_value;
        private string m_description;

        public string Name { get { return m_name; } set { m_name = value; } }
        public string Value { get { return m_value; } set { m_value = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }
    }

    /// <summary>
    /// An auto-generated number (last used value and increment) of the project or of a drawing.
    /// </summary>
    public class AutogenProperty
    {
        private string m_key;
        private string m_description;
        private string m_displayName;
        private int m_lastUsed;
        private int m_increment;

        public string Key { get { return m_key; } set { m_key = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }
        public string DisplayName { get { return m_displayName; } set { m_displayName = value; } }
        public int LastUsed { get { return m_lastUsed; } set { m_lastUsed = value; } }
        public int Increment { get { return m_increment; } set { m_increment = value; } }
    }

    /// <summary>
    /// A typical: a key with its detail drawing.
    /// </summary>
    public class Typical
    {
        private string m_key;
        private string m_description;
        private PnPProjectDrawing m_detail;

        public string Key { get { return m_key; } set { m_key = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }
        public PnPProjectDrawing Detail { get { return m_detail; } set { m_detail = value; } }
    }
}
