/*
 * Returns only rows that have no partner, skipping the matched pairs of the full join.
 */
namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPUnionJoinQueryResults : PnPFullJoinQueryResults
    {

        internal PnPUnionJoinQueryResults(PnPPreparedEqualJoinQuery prepqry)
            : base(prepqry)
        {
        }

        public override bool Next()
        {
            PnPRow row = null;

            // A true result means a matched pair, so it is dropped and the next row is fetched.
            while (getNewRow(ref row))
                row = null;

            if (row != null)
            {
                m_currentRow = row;
                return true;
            }

            return false;
        }
    }
}
