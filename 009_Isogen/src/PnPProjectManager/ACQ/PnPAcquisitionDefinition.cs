/*
 * Describes one acquisition rule: a target object property, the source property it draws from, an
 * initialize-only flag and an optional relationship constraint. Validate checks the parts
 * together, asking each supplied part to validate itself with the same options.
 */
namespace Autodesk.ProcessPower.ProjectManager.Acquisition
{
    public class PnPAcquisitionDefinition : IValidatable
    {
        protected PnPObjectProperty m_target;
        protected PnPProperty m_source;
        protected PnPAcquisitionRelationship m_relConstraint;
        /// <summary>
        /// Left false by the two shorter constructors, which also leave the relationship constraint
        /// null.
        /// </summary>
        protected bool m_initializeOnly;

        public PnPAcquisitionDefinition(PnPObjectProperty target,
            PnPProperty source)
        {
            m_target = target;
            m_source = source;
        }

        public PnPAcquisitionDefinition(PnPObjectProperty target,
            PnPProperty source, bool initializeOnly)
        {
            m_target = target;
            m_source = source;
            m_initializeOnly = initializeOnly;
        }

        public PnPAcquisitionDefinition(PnPObjectProperty target,
            PnPProperty source, bool initializeOnly,
            PnPAcquisitionRelationship relConstraint)
        {
            m_target = target;
            m_source = source;
            m_initializeOnly = initializeOnly;
            m_relConstraint = relConstraint;
        }

        public PnPObjectProperty TargetProperty { get { return m_target; } }
        public PnPProperty SourceProperty { get { return m_source; } }
        public bool InitializeOnly { get { return m_initializeOnly; } }
        public PnPAcquisitionRelationship RelationshipConstraint { get { return m_relConstraint; } }

        /// <summary>
        /// Fails fast on a missing target or source; the relationship constraint is optional, so a
        /// null one passes and only a supplied one must validate.
        /// </summary>
        public bool Validate(ValidationOptions options)
        {
            if (m_target == null || m_source == null)
                return false;

            if (!m_target.Validate(options) || !m_source.Validate(options))
                return false;

            if (m_relConstraint != null && !m_relConstraint.Validate(options))
                return false;

            return true;
        }

        /// <summary>
        /// Same check using the default options.
        /// </summary>
        public bool Validate() { return Validate(ValidationOptions.Default); }
    }
}
