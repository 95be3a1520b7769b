using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ProcessPower.Tests
{
    public class QueryTests : TempFolderTest
    {
        // column references read a dictionary "row"; everything else is the parser's own production
        private class RowRef : PnPQryObjectRef
        {
            public override object executeSExpr(object o)
            {
                object v;
                return ((Dictionary<string, object>)o).TryGetValue(Name.Name.Body, out v) ? v : DBNull.Value;
            }
        }

        private class RowProduction : PnPQryProduction
        {
            /// <summary>
            /// Swapping the production makes the parser build a RowRef for every column reference.
            /// </summary>
            public override PnPQryObjectRef makeObjectRef() { return new RowRef(); }
        }

        /// <summary>
        /// Mixed int, double, long, string, null and Guid values exercise comparisons across types.
        /// </summary>
        private static readonly Dictionary<string, object> s_row = new Dictionary<string, object>
        {
            { "A", 5 }, { "B", 2.5 }, { "L", 10L }, { "Name", "Pipe 'x'" }, { "N", DBNull.Value },
            { "G", new Guid("11111111-2222-3333-4444-555555555555") }
        };

        private static PnPQryNode Parse(string condition)
        {
            PnPQryParser parser = new PnPQryParser();
            parser.SetProduction(new RowProduction());
            PnPQryNode node = parser.ParseCondition(condition);
            // Preparing against the row must come before executeBExpr.
            node.prepareBExpr(s_row);
            return node;
        }

        [Theory]
        [InlineData("A = 5 AND B < 3", true)]
        [InlineData("A = 1 OR NOT B > 3", true)]
        [InlineData("A NOT BETWEEN 6 AND 9", true)]
        [InlineData("Name LIKE 'p_pe%''x'''", true)]
        [InlineData("Name LIKE 'P!%%' ESCAPE '!'", false)]
        [InlineData("A IN (1, 5.0, 7)", true)]
        [InlineData("N IS NULL AND A IS NOT NULL", true)]
        [InlineData("N = 1 OR N <> 1", false)]
        [InlineData("A * 2 + 1 = 11 AND L - A = 5 AND -B = -2.5 AND A / 2 = 2", true)]
        [InlineData("Name || '!' = 'Pipe ''x''!' AND A = '5'", true)]
        [InlineData("G = GUID'11111111-2222-3333-4444-555555555555'", true)]
        [InlineData("A = 1 OR +B > 2", true)]
        public void ConditionEvaluatesOverRowAndItsSqlTextReadsBack(string condition, bool expected)
        {
            PnPQryNode node = Parse(condition);
            Assert.Equal(expected, node.executeBExpr(s_row));

            string sql = node.ToSQLString(null);
            PnPQryNode again = Parse(sql);
            Assert.Equal(expected, again.executeBExpr(s_row));
            Assert.Equal(sql, again.ToSQLString(null));
        }

        [Fact]
        public void ParameterIsCollectedAndReadFromItsNode()
        {
            PnPQryParser parser = new PnPQryParser();
            // Without RowProduction the parser still collects the parameter. While it is unset,
            // the comparison is false.
            PnPQryCompare node = (PnPQryCompare)parser.ParseCondition("5 = :Size");
            Assert.Equal("Size", parser.Parameters[0].ParamName.Body);
            Assert.False(node.executeBExpr(null));
            ((PnPQryParRef)node.Right).Value = 5L;
            Assert.True(node.executeBExpr(null));
        }

        [Theory]
        [InlineData("A = ", EQryError.eQryErSynExprEx, 4)]
        [InlineData("A = (1", EQryError.eQryErSynUnbalPar, 6)]
        [InlineData("A + 1", EQryError.eQryErSynCompare, 5)]
        [InlineData("Name = 'abc", EQryError.eQryErSynMisQuot, 7)]
        public void SyntaxErrorIsReportedWithPosition(string condition, EQryError error, int position)
        {
            PnPExpressionException ex = Assert.Throws<PnPExpressionException>(() => new PnPQryParser().ParseCondition(condition));
            Assert.Equal(error, ex.ExpressionErrorCode);
            Assert.Equal(position, ex.SyntaxErrorPosition);
        }

        [Fact]
        public void IntegerDivisionByZeroRaisesExpressionError()
        {
            // Division by zero with the int A is caught when the condition runs, not when it
            // parses.
            PnPExpressionException ex = Assert.Throws<PnPExpressionException>(() => Parse("A / 0 = 1").executeBExpr(s_row));
            Assert.Equal(EQryError.eQrySQLDATAZERODIV, ex.ExpressionErrorCode);
        }

        [Fact]
        public void TableSelectFiltersRowsAndExpressionColumnIsEvaluated()
        {
            using (PnPDatabase db = PnPDatabase.Create(Link("query.dcf")))
            {
                PnPTable pump = new PnPTable("Pump", db.Tables[PnPDatabase.PnPBase], false);
                pump.Columns.Add(new PnPColumn("Tag", typeof(string), 32));
                pump.Columns.Add(new PnPColumn("Flow", typeof(double), -1));
                PnPColumn label = new PnPColumn("Label", typeof(string), 64);
                label.Expression = "TOUPPER(Tag) || '/' || TOSTRING(Flow * 2)";
                pump.Columns.Add(label);
                db.Tables.Add(pump);
                // The third row has a null Flow.
                foreach (object[] values in new[] { new object[] { "p-1", 1.0 }, new object[] { "p-2", 5.0 }, new object[] { "x-3", DBNull.Value } })
                {
                    PnPRow row = pump.NewRow();
                    row["Tag"] = values[0];
                    row["Flow"] = values[1];
                    pump.Rows.Add(row);
                }
                db.AcceptChanges();

                // AND binds tighter than OR. p-1 (2) is outside 3..10, p-2 (10) is inside, and x-3
                // matches 'X%' regardless of case.
                PnPRow[] rows = pump.Select("Flow * 2 BETWEEN 3 AND 10 AND Tag NOT IN ('p-9') OR Flow IS NULL AND Tag LIKE 'X%'");
                Assert.Equal(new[] { "p-2", "x-3" }, rows.Select(r => (string)r["Tag"]).OrderBy(t => t));
                // Flow 5.0 doubled prints as "10".
                Assert.Equal("P-2/10", pump.Select("Tag = 'p-2'")[0]["Label"]);
                // -(-1.5) is 1.5, and the null Flow row drops out of the comparison.
                Assert.Equal("p-2", pump.Select("Flow > -(-1.5)").Single()["Tag"]);
            }
        }
    }
}
