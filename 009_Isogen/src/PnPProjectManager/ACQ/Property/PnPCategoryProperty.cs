/*
 * Models a property addressed by a category name and a property name, in a drawing-level kind and
 * a project-level kind. The base class checks that both names are present and gives equality,
 * hashing and text built from those names. Each kind adds a three-state check that looks the pair
 * up in the property metadata of a loaded project.
 */
using System;

namespace Autodesk.ProcessPower.ProjectManager.Acquisition
{
    public abstract class PnPCategoryProperty : PnPProperty
    {
        protected string m_categoryName;
        protected string m_propertyName;
        public string CategoryName
        {
            get { return m_categoryName; }
        }
        public string PropertyName
        {
            get { return m_propertyName; }
        }

        public PnPCategoryProperty(string categoryName, string propertyName)
        {
            m_categoryName = categoryName;
            m_propertyName = propertyName;
        }

        /// <summary>
        /// Context-free check: both names must be non-null and non-empty, which says nothing about
        /// whether the property exists in any project.
        /// </summary>
        public override bool Validate(ValidationOptions options)
        {
            return
                !string.IsNullOrEmpty(m_categoryName) &&
                !string.IsNullOrEmpty(m_propertyName);
        }
        

        public override bool Equals(object obj)
        {
            PnPCategoryProperty cp = obj as PnPCategoryProperty;
            if (cp == null)
                return false;

            // Names compare ordinally and case-sensitively, so General and general differ.
            return
                string.Equals(m_categoryName, cp.CategoryName) &&
                string.Equals(m_propertyName, cp.PropertyName);
        }

        public override int GetHashCode()
        {
            // The runtime type name is part of the hashed text; for example, a drawing property
            // General/Tag hashes the string PnPDrawingProperty.General.Tag.
            return (GetType().Name + "." + m_categoryName + "." + m_propertyName).GetHashCode();
        }

        public override string ToString()
        {
            return m_categoryName + '.' + m_propertyName;
        }
    }

    public class PnPDrawingProperty : PnPCategoryProperty
    {
        public PnPDrawingProperty(string categoryName, string propertyName)
            : base(categoryName, propertyName)
        { }

        /// <summary>
        /// Returns false when a name is empty, null when there is no loaded project to check
        /// against, and otherwise whether the project has drawing property metadata for this
        /// category and name.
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
                return context.GetDrawingPropertyMetadata(CategoryName, PropertyName) != null;
            }
        }

        public override string ToString()
        {
            // Prefixes the kind, giving for example Drawing.General.Tag.
            return "Drawing." + base.ToString();
        }
    }

    public class PnPProjectProperty : PnPCategoryProperty
    {
        public PnPProjectProperty(string categoryName, string propertyName)
            : base(categoryName, propertyName)
        { }

        /// <summary>
        /// Same three outcomes as the drawing kind, but looked up in project property metadata
        /// instead.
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
                return context.GetProjectPropertyMetadata(CategoryName, PropertyName) != null;
            }
        }

        public override string ToString()
        {
            return "Project." + base.ToString();
        }
    }
    
}
