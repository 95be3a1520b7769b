/*
 * Holds a prepared join whose left and right sub-queries are linked through relationships, along
 * with the relationship types and a role name for each side. The constructor hands the query and
 * both sides to the join base and stores the type list reference and roles as given. Execute
 * builds relationship results over this object and initializes their reader before returning them.
 */
using System.Data.Common;
using System.Collections.Generic;


namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPPreparedRelationshipQuery : PnPPreparedJoinQuery
    {
        protected List<PnPRelationshipType> m_rtypes;
        protected string m_leftRole;
        protected string m_rightRole;


        public PnPPreparedRelationshipQuery(PnPQuery query, PnPPreparedQuery leftQuery, PnPPreparedQuery rightQuery,
            List<PnPRelationshipType> rtypes, string leftRole, string rightRole)
            : base(query, leftQuery, rightQuery)
        {
            m_rtypes = rtypes;
            m_leftRole = leftRole;
            m_rightRole = rightRole;
        }


        public List<PnPRelationshipType> RelationshipTypes
        {
            get
            {
                return m_rtypes;
            }
        }


        public string LeftRole
        {
            get
            {
                return m_leftRole;
            }
        }


        public string RightRole
        {
            get
            {
                return m_rightRole;
            }
        }


        public override PnPQueryResults Execute()
        {
            PnPRelationshipQueryResults results = new PnPRelationshipQueryResults(this);
            results.InitializeReader();
            return results;
        }
    }
}
