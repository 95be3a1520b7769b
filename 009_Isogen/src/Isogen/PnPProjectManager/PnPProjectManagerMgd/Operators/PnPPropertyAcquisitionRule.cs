/*
 * A rule that evaluates its operator and writes the result into one column of the context's row,
 * named by ColumnName, for the table named by Classname. In a project context the write happens
 * only for columns the project's acquisition manager reports as acquired. The manager's
 * AcquiringProperty flag is raised around that write. Validation runs lazily on the first Execute
 * of a rule not yet validated.
 */
using System;

namespace Autodesk.ProcessPower.ProjectManager
{
    [Serializable]
    public class PnPPropertyAcquisitionRule : PnPClassRule
    {
        protected PnPTableColumn m_target;
        protected bool m_initializeOnly = false;
        protected bool m_notOverridable = false;

        public PnPPropertyAcquisitionRule() : base()
        {
            m_target = null;
        }

        /// <summary>
        /// The target column is built from colname, and the source operator is stored through the
        /// base class Operator property.
        /// </summary>
        public PnPPropertyAcquisitionRule(string name, string classname, string colname, PnPOperator source)
            : base(name, classname)
        {
            m_target = new PnPTableColumn(colname);
            Operator = source;
        }

        public bool InitializeOnly
        {
            get { return m_initializeOnly; }
            set { m_initializeOnly = value; }
        }

        public bool NotOverridable
        {
            get { return m_notOverridable; }
            set { m_notOverridable = value; }
        }

        /// <summary>
        /// Returns empty when there is no target, as after the parameterless constructor. The
        /// setter always replaces the target with a new column object.
        /// </summary>
        public string ColumnName
        {
            get
            {
                if (m_target != null)
                {
                    return m_target.ColumnName;
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                m_target = new PnPTableColumn(value);
            }
        }
        public override object Execute(PnPExecuteContext ctx)
        {
            if (Operator == null)
            {
                // A rule without an operator yields DBNull.Value and writes nothing; this return
                // comes before Validate, which would throw for such a rule.
                return DBNull.Value;
            }
            if (!Validated)
            {
                Validate(ctx);
            }

            PnPProjectExecutionContext pctx = null;
            if (ctx is PnPProjectExecutionContext)
            {
                pctx = (PnPProjectExecutionContext)ctx;
                // Non-acquired columns are left untouched and DBNull.Value is returned. Outside a
                // project context this check is skipped and the value is always written.
                if (!pctx.ProjectObject.AcquisitionManager.IsAcquiredProperty(pctx.Row, ColumnName))
                {
                    return DBNull.Value;
                }
            }

            object res = Operator.Execute(ctx);
            bool acquiring = false;
            try
            {
                if (pctx != null)
                {
                    // The previous flag value is remembered so that only the call that raised the
                    // flag lowers it in finally. A nested acquisition started during the write
                    // leaves the outer call's flag raised.
                    acquiring = pctx.ProjectObject.AcquisitionManager.AcquiringProperty;
                    if (!acquiring)
                    {
                        pctx.ProjectObject.AcquisitionManager.AcquiringProperty = true;
                    }
                }
                ctx.SetVariableValue(m_target, res);
            }
            finally
            {
                if (pctx != null && !acquiring)
                {
                    pctx.ProjectObject.AcquisitionManager.AcquiringProperty = false;
                }
            }
            return res;
        }

        public override void Validate(PnPExecuteContext ctx)
        {
            // With a PnPProjectExecutionContext this also makes Classname's table the context's
            // Table, so the target column is then checked against that table.
            ctx.ValidateTable(this.Classname);

            if (Operator == null)
            {
                throw new System.Exception(LocalResources.IDS_ERR_INCOMPLETE_RULE);
            }

            Operator.Validate(ctx);
            if (m_target != null)
            {
                m_target.Validate(ctx);
            }

            m_Validated = true;
        }

        /// <summary>
        /// The target is rebuilt through the ColumnName setter and the operator is cloned with its
        /// own Clone; the validation flag is not copied.
        /// </summary>
        public override object Clone()
        {
            PnPPropertyAcquisitionRule rule = new PnPPropertyAcquisitionRule();

            rule.Name = this.Name;
            rule.Classname = this.Classname;
            rule.ColumnName = this.ColumnName;
            rule.InitializeOnly = this.InitializeOnly;
            rule.NotOverridable = this.NotOverridable;
            
            if (Operator != null)
            {
                rule.Operator = (PnPOperator)this.Operator.Clone();
            }

            return rule;
        }
    }
}
