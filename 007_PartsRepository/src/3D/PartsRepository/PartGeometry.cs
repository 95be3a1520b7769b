using System;

namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>
    /// An object encapsulating the geometric characteristics associated with a part
    /// </summary>
    /// <remarks>
    /// The Part object contains a Geometry object.  When a user wants to obtain domain
    /// and geometry information corresponding to a part, they can obtain the Geometry
    /// object from the Part object via Part::Geometry.
    /// </remarks>
    public class PartGeometry
    {
        private Part m_part;

        #region Constructor
        internal PartGeometry(Part part)
        {
            m_part = part;
        }
        #endregion Constructor
        #region Properties

        /// <summary>
        /// Obtains the name of the domain to which the associated part belongs
        /// </summary>
        /// <remarks>
        /// Each part is assigned to a domain.  Domains correspond to operations that
        /// the geometry engine can perform on a part.  There are four domains:
        /// "Generic", "HVAC", "Pipe", and "Structural".
        /// </remarks>
        public string Domain
        {
            get
            {
                if (!Part.Row.IsNull(PartDescriptor.GeometryDomainProp)
                    &&
                    Part.Row.Table.AllColumns.Contains(PartDescriptor.GeometryDomainProp))
                    return (string)Part.Row[PartDescriptor.GeometryDomainProp];
                else
                    return string.Empty;
            }
            set
            {
                Part.Row[PartDescriptor.GeometryDomainProp] = value;
            }
        }

        /// <summary>
        /// Obtains the name of the geometry used to construct the part
        /// </summary>
        public string Name
        {
            get
            {
                if (!Part.Row.IsNull(PartDescriptor.GeometryNameProp)
                    &&
                    Part.Row.Table.AllColumns.Contains(PartDescriptor.GeometryNameProp))
                    return (string)Part.Row[PartDescriptor.GeometryNameProp];
                else
                    return string.Empty;
            }
            set
            {
                Part.Row[PartDescriptor.GeometryNameProp] = value;
            }
        }

        /// <summary>
        /// Obtains the definition of the geometry used to construct the part
        /// </summary>
        /// <remarks>
        /// The definition is a string representation of the constructive solid geometry
        /// (CSG) used to construct the part
        /// </remarks>
        public string Definition
        {
            get
            {
                if (!Part.Row.IsNull(PartDescriptor.GeometryDefinitionProp)
                    &&
                    Part.Row.Table.AllColumns.Contains(PartDescriptor.GeometryDefinitionProp))
                    return (string)Part.Row[PartDescriptor.GeometryDefinitionProp];
                else
                    return string.Empty;
            }
            set
            {
                Part.Row[PartDescriptor.GeometryDefinitionProp] = value;
            }
        }

        /// <summary>
        /// Gets the part object
        /// </summary>
        public Part Part
        {
            get { return m_part; }
        }
        #endregion Properties
    }
}
