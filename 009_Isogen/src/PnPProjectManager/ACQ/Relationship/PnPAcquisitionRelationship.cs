/*
 * Names a relationship, by its type and by the roles on the target and source sides, that an
 * acquisition definition can be constrained to. It is valid only when all three names are
 * non-empty.
 */
namespace Autodesk.ProcessPower.ProjectManager.Acquisition
{
    public class PnPAcquisitionRelationship : IValidatable
    {
        /// <summary>
        /// The three names are stored as given; nothing is checked until Validate runs.
        /// </summary>
        protected string m_targetRole, m_sourceRole, m_relationshipType;
        public PnPAcquisitionRelationship(string targetRole, string sourceRole,
            string relationshipType)
        {
            m_targetRole = targetRole;
            m_sourceRole = sourceRole;
            m_relationshipType = relationshipType;
        }
        public string TargetRoleName { get { return m_targetRole; } }
        public string SourceRoleName { get { return m_sourceRole; } }
        public string RelationshipTypeName { get { return m_relationshipType; } }

        public bool Validate(ValidationOptions options)
        {
            return
                !string.IsNullOrEmpty(m_targetRole) &&
                !string.IsNullOrEmpty(m_sourceRole) &&
                !string.IsNullOrEmpty(m_relationshipType);
        }

        public bool Validate() { return Validate(ValidationOptions.Default); }
    }
    
}
