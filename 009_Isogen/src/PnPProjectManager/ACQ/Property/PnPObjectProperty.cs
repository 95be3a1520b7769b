/*
 * Defines the base of properties used in acquisitions, which can be validated alone or against a
 * project, and a form of it that names a data cache class and column. Validation alone only checks
 * that both names are present. Validation against a project also looks the names up in the
 * project's database. Equality and hashing use the names, and ToString gives Class.Column.
 */
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager.Acquisition
{
    /// <summary>
    /// A property that is a source or target of an acquisition.
    /// </summary>
    public abstract class PnPProperty : IValidatable, IProjectValidatable
    {
        /// <summary>
        /// Uses the default options.
        /// </summary>
        public bool Validate() { return Validate(ValidationOptions.Default); }

        public abstract bool Validate(ValidationOptions options);

        public abstract bool? Validate(Project context, ValidationOptions options);
    }

    /// <summary>
    /// A column (property) of a class (table) of the data cache.
    /// </summary>
    public class PnPObjectProperty : PnPProperty
    {
        protected string m_className;
        protected string m_propertyName;
        public string ClassName
        {
            get { return m_className; }
        }
        public string PropertyName
        {
            get { return m_propertyName; }
        }

        public PnPObjectProperty(string className, string propertyName)
        {
            m_className = className;
            m_propertyName = propertyName;
        }

        public override bool Validate(ValidationOptions options)
        {
            return
                !string.IsNullOrEmpty(m_className) &&
                !string.IsNullOrEmpty(m_propertyName);
        }

        /// <summary>
        /// Returns false when a name is missing, null when there is no loaded project to check
        /// against, and otherwise whether the table exists and its AllColumns contains the
        /// property.
        /// </summary>
        public override bool? Validate(Project context, ValidationOptions options)
        {
            if (!Validate(options))
            {
                return false;
            }
            else if (context == null || !context.Isloaded())
            {
                return null;
            }
            else
            {
                PnPDatabase db = context.DataLinksManager.GetPnPDatabase();
                // Contains is checked first so the indexer is never reached for a missing table.
                return db.Tables.Contains(m_className) && db.Tables[m_className].AllColumns.Contains(m_propertyName);
            }
        }

        public override bool Equals(object obj)
        {
            PnPObjectProperty op = obj as PnPObjectProperty;
            if (op == null)
                return false;

            // string.Equals is ordinal and case sensitive, so Pipe.Size and pipe.size are
            // different.
            return
                string.Equals(m_className, op.ClassName) &&
                string.Equals(m_propertyName, op.PropertyName);
        }

        public override int GetHashCode()
        {
            return (GetType().Name + "." + m_className + "." + m_propertyName).GetHashCode();
        }

        public override string ToString()
        {
            // For example, Pipe and Size give Pipe.Size.
            return m_className + '.' + m_propertyName;
        }
    }
}
