/*
 * Runs project rules against data cache rows. Initialize copies the rule manager's triggers and
 * subscribes to data link events; Terminate unsubscribes and drops them. When a row is added or
 * modified, the handler runs each Self trigger whose table matches the row. ProcessTriggers lets a
 * caller run the triggers of any target on a given row. Every run goes through ExecuteRule, which
 * fills the one shared execution context and sets the processing flag so that a rule's own edits
 * do not start the triggers again.
 */
using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Runs the rules of the project: a trigger names a rule to run on the rows of its table
    /// when they are added or modified (Self), or when the rule manager asks for it (Rule, Related).
    /// </summary>
    internal class RuleEngine
    {
        private RuleManager m_manager;
        /// <summary>
        /// One context instance serves every rule run: the getter refreshes its project, and
        /// ExecuteRule overwrites its database, table and row on each call.
        /// </summary>
        private PnPProjectExecutionContext m_ctx = new PnPProjectExecutionContext();
        /// <summary>
        /// True while a rule runs. The data link handler returns at once while it is set.
        /// </summary>
        private bool m_bProcessing;
        private List<PnPTrigger> m_triggers = new List<PnPTrigger>();

        public RuleEngine(RuleManager manager)
        {
            m_manager = manager;
        }

        public PnPProjectExecutionContext ClassRuleExecutionContext
        {
            get
            {
                m_ctx.ProjectObject = m_manager.Project;
                return m_ctx;
            }
        }

        public bool IsProcessing { get { return m_bProcessing; } }

        public bool Initialize()
        {
            // The triggers are copied before the handler is attached, so the first event already
            // sees them.
            BuildAcquitistionPropertyHierarchy();
            m_manager.DataLinksManager.DataLinkOperationOccurred += new DataLinkEventHandler(DataLinksManager_DataLinkOperationOccurred);
            return true;
        }

        public bool Terminate()
        {
            // A freshly built delegate removes the subscription because delegates with the same
            // target and method compare equal.
            m_manager.DataLinksManager.DataLinkOperationOccurred -= new DataLinkEventHandler(DataLinksManager_DataLinkOperationOccurred);
            m_triggers.Clear();
            return true;
        }

        /// <summary>
        /// Takes the triggers in the order of the rule manager (deepest acquisition class first).
        /// </summary>
        public void BuildAcquitistionPropertyHierarchy()
        {
            // Clearing first keeps repeated calls from adding the same triggers twice.
            m_triggers.Clear();
            foreach (PnPTrigger trigger in m_manager.Triggers)
                m_triggers.Add(trigger);
        }

        public object ExecuteRule(PnPRule rule, PnPRow row)
        {
            PnPProjectExecutionContext ctx = ClassRuleExecutionContext;
            ctx.Database = m_manager.CacheDatabase;
            ctx.Table = row.Table;
            ctx.Row = row;
            // Saving the old value lets a rule that calls ExecuteRule again leave the flag true
            // until the outermost call returns. The finally block restores it even when the rule
            // throws.
            bool bOld = m_bProcessing;
            m_bProcessing = true;
            try
            {
                return rule.Execute(ctx);
            }
            finally
            {
                m_bProcessing = bOld;
            }
        }

        public void ProcessTriggers(PnPRow row, PnPTargetObject target, int dwgId)
        {
            if (row == null)
                return;
            foreach (PnPTrigger trigger in m_triggers)
            {
                // The trigger is skipped when its target differs or its rule name is not among the
                // manager's rules.
                if (trigger.Target != target || !m_manager.Rules.Contains(trigger.RuleName))
                    continue;
                // An empty table name matches any row. Otherwise the row's table must pass
                // IsKindOf for the named table.
                if (!string.IsNullOrEmpty(trigger.TableName) && !row.Table.IsKindOf(trigger.TableName))
                    continue;
                ExecuteRule(m_manager.Rules[trigger.RuleName], row);
            }
        }

        private void DataLinksManager_DataLinkOperationOccurred(object sender, DataLinkEventArgs e)
        {
            // Row deletions and any other actions are ignored, as are events raised by a rule's
            // own changes.
            if (m_bProcessing || (e.Action != DataLinkAction.RowAdded && e.Action != DataLinkAction.RowModified))
                return;
            PnPRow row = m_manager.CacheDatabase.GetRow(e.RowId);
            // The row can be missing from the cache, and then no trigger runs.
            if (row == null)
                return;
            foreach (PnPTrigger trigger in m_triggers)
            {
                if (trigger.Target != PnPTargetObject.Self || trigger.Action == PnPTriggerAction.Delete || !m_manager.Rules.Contains(trigger.RuleName))
                    continue;
                // Example: a New trigger runs only on RowAdded. Any other action except Delete
                // runs on both RowAdded and RowModified.
                if (trigger.Action == PnPTriggerAction.New && e.Action != DataLinkAction.RowAdded)
                    continue;
                if (row.Table.IsKindOf(trigger.TableName))
                    ExecuteRule(m_manager.Rules[trigger.RuleName], row);
            }
        }
    }
}
