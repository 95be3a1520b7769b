/*
 * Manages a project's rules and triggers and the RuleEngine that runs them. Initialize and
 * Terminate reach the engine only when the project has rules and a DataLinksManager. The Find
 * methods return the first trigger, in collection order, whose property acquisition rule matches a
 * class and column. SortTriggers puts triggers for deeper classes first and then rebuilds the
 * engine's hierarchy, which is what lets the derived lookups find the most specific rule. Purge
 * drops rules that fail validation.
 */
using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Rule Manager
    /// </summary>
    internal class RuleManager : ProjectService
    {
        #region Member Variables
		/// <summary>
		/// Created in the constructor with this manager as its owner, so it lives as long as the
		/// manager.
		/// </summary>
		private RuleEngine ruleEngine;
		#endregion

		#region Properties
		public RuleEngine RuleEngine { get { return ruleEngine; } }
        public PnPRulesCollection Rules { get { return project.Rules; } }
        public PnPTriggersCollection Triggers { get { return project.Triggers; } }
        #endregion

        #region Constructor
        protected internal RuleManager(Project project) : base(project) { ruleEngine = new RuleEngine(this); }
        #endregion

        #region Initialization and Termination

        public override bool Initialize()
        {
            // With no rules there is nothing to run, so this succeeds without touching the engine.
            // With rules but no DataLinksManager it reports failure.
            if (this.Rules.Count == 0) { return true; }

			if (this.DataLinksManager == null) { return false; }

			return RuleEngine.Initialize();
        }

        public override bool Terminate()
        {
            if (this.Rules.Count == 0) { return true; }
            if (this.DataLinksManager == null) { return false; }

            return RuleEngine.Terminate();
        }

        #endregion

        #region Triggers Manipulation

        public void AddSelfTrigger(PnPClassRule crule)
        {
            // The name comes only from the class name, so a class gets at most one self trigger. A
            // later rule for the same class adds nothing here.
            string strTriggerName = crule.Classname + "_SelfTrigger";
            if (this.Triggers.Contains(strTriggerName)) { return; }

            PnPTrigger trigger = new PnPTrigger();
            trigger.Name = strTriggerName;
            trigger.TableName = crule.Classname;
            trigger.RuleName = crule.Name;
            trigger.Target= PnPTargetObject.Self;
            trigger.Action = PnPTriggerAction.Update;
            this.Triggers.Add(trigger);
        }

        /// <summary>
        /// Find the trigger which source class is specified class.
        /// </summary>
        /// <param name="classname"></param>
        /// <param name="propertyname"></param>
        /// <returns></returns>
        public PnPTrigger FindTrigger(string classname, string propertyname)
        {
            PnPTrigger retTrigger = null;

            if (string.IsNullOrEmpty(classname) || string.IsNullOrEmpty(propertyname)) { return retTrigger; }

            // Only the first match is returned. A trigger is skipped when its rule is missing, is
            // not a property acquisition rule, or has no operator.
            foreach(PnPTrigger trigger in this.Triggers)
            {
                if (!this.Rules.Contains(trigger.RuleName)) { continue; }
                PnPPropertyAcquisitionRule rule = this.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
                if (rule == null || rule.Operator == null) { continue; }

                if (classname != rule.Classname) { continue; }
				if (propertyname != rule.ColumnName) { continue; }

                retTrigger = trigger;
                break;
            }

            return retTrigger;
        }

        /// <summary>
        /// Find the trigger which source class or its deriving class is specified class.
        /// </summary>
        /// <param name="classname"></param>
        /// <param name="propertyname"></param>
        /// <returns></returns>
        public PnPTrigger FindTriggerDerived(string classname, string propertyname)
        {
            PnPTrigger retTrigger = null;
			
			if (string.IsNullOrEmpty(classname) || string.IsNullOrEmpty(propertyname)) { return retTrigger; }

            // The class is resolved through the cache database so that base classes can be checked
            // below. If no table comes back, no trigger matches.
            PnPTable targetTable = this.CacheDatabase.Tables[classname];
            if (targetTable == null) { return null; }

			// Order matters here. After SortTriggers, a rule on the class itself comes before a
			// rule on its base. Say Pipe derives from a principal base: Pipe has depth 1 and the
			// base has depth 0, so Pipe's trigger is tried first.
			foreach(PnPTrigger trigger in this.Triggers)
            {
                if (!this.Rules.Contains(trigger.RuleName)) { continue; }

                PnPPropertyAcquisitionRule rule = this.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
                if (rule == null || rule.Operator == null) { continue; }

                // IsKindOf accepts rules declared on the table's own class or on any class it
                // derives from.
                if (!targetTable.IsKindOf(rule.Classname)) { continue; }
				if (propertyname != rule.ColumnName) { continue; }

                retTrigger = trigger;
                break;
            }

			return retTrigger;
		}

		/// <summary>
		/// Same search as the string overload, but it uses the row's table directly, so the cache
		/// database is not needed.
		/// </summary>
		public PnPTrigger FindTriggerDerived(PnPRow row, string propertyname)
		{
			PnPTrigger retTrigger = null;
            
            if (row == null || row.Table == null || string.IsNullOrEmpty(propertyname)) { return retTrigger; }

            foreach (PnPTrigger trigger in this.Triggers)
            {
                if (!this.Rules.Contains(trigger.RuleName)) { continue; }

                PnPPropertyAcquisitionRule rule = this.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
                if (rule == null || rule.Operator == null) { continue; }

                if (!row.Table.IsKindOf(rule.Classname)) { continue; }
                if (propertyname != rule.ColumnName) { continue; }

                retTrigger = trigger;
                break;
            }

            return retTrigger;
		}

        /// <summary>
        /// Calculate table depth
        /// </summary>
        /// <param name="classname"></param>
        /// <returns></returns>
		private static int GetClassDepth(string classname, PnPDatabase db)
		{
            // DO NOT Reference 'CacheDatabase', It will call below function recursively, because 'CacheDatabase' calls 'GetClassDepth'.
            if (db == null || !db.Tables.Contains(classname)) { return -1; }

            // Gives -1 for a missing database or an unknown class. Otherwise it counts the steps
            // up BaseTable until it reaches a principal base. A principal base table scores 0, and
            // a chain with no principal base counts every table until BaseTable is null.
            int iDepth = 0;
            PnPTable currentTable = db.Tables[classname];
			while(currentTable != null)
            {
		        if (currentTable.IsPrincipalBase) { break; }
		        
		        currentTable = currentTable.BaseTable;
		        iDepth++;
            } // end of while loop

            return iDepth;
        }

        /// <summary>
        /// Compare two triggers by table depth, deeper one is less.
        /// Do NOT call this function exceptionally
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private int CompareTriggersByTargetClassDepth(PnPTrigger x, PnPTrigger y)
		{
            // Null triggers sort last. Next come triggers whose rule is missing, then those whose
            // rule is not a property acquisition rule.
            if (x == null && y == null) { return 0; }
            if (x == null && y != null) { return 1; }
            if (x != null && y == null) { return -1; }

            if (!this.Rules.Contains(x.RuleName) && !this.Rules.Contains(y.RuleName)) { return 0; }
            if (!this.Rules.Contains(x.RuleName) && this.Rules.Contains(y.RuleName)) { return 1; }
            if (this.Rules.Contains(x.RuleName) && !this.Rules.Contains(y.RuleName)) { return -1; }

            PnPPropertyAcquisitionRule xrule = this.Rules[x.RuleName] as PnPPropertyAcquisitionRule;
            PnPPropertyAcquisitionRule yrule = this.Rules[y.RuleName] as PnPPropertyAcquisitionRule;

            if (xrule == null && yrule == null) { return 0; }
            if (xrule == null && yrule != null) { return 1; }
            if (xrule != null && yrule == null) { return -1; }

            PnPDatabase cacheDB;
            // Reading CacheDatabase can throw. A null database makes GetClassDepth return -1 for
            // both triggers, so they compare equal.
            try
            {
                cacheDB = this.CacheDatabase;
            }
            catch 
            { 
                // Rarely, User can sort triggers when this.DataLinksMgr is null or database is not ready.
                cacheDB = null;
            }

            int xDepth = GetClassDepth(xrule.Classname, cacheDB);
            int yDepth = GetClassDepth(yrule.Classname, cacheDB);

            // The comparison is reversed so deeper classes come first. With x at depth 3 and y at
            // depth 1, 1.CompareTo(3) gives -1, which puts x ahead. Unknown classes (-1) go after
            // every known depth.
            return yDepth.CompareTo(xDepth);
		}

        /// <summary>
        /// Sort triggers in order of the depth of acquisition table hierarchy.
        /// Should call this function when triggers are manipulated.
		/// Should call this function explicitly to sort triggers after manipulate triggers.
        /// </summary>
		public void SortTriggers()
		{
            // Ascending sort.
            PnPTrigger[] array = new PnPTrigger[this.Triggers.Count];
            // The triggers are copied into an array because Array.Sort needs one. Clearing the
            // collection and adding them back stores the new order.
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = this.Triggers[i];
            }

            // Array.Sort is not stable, so triggers of equal depth may change their relative
            // order.
            System.Array.Sort(array, this.CompareTriggersByTargetClassDepth);

            this.Triggers.Clear();
            for (int i = 0; i < array.Length; i++) { this.Triggers.Add(array[i]); }

            // Rebuilt after every reorder so the engine's hierarchy matches the new trigger order.
            RuleEngine.BuildAcquitistionPropertyHierarchy();
        }

		public void Purge()
		{
            // Failures are collected first because removing from Rules while iterating it would
            // break the foreach.
            List<PnPRule> wrongRules = new List<PnPRule>();
            foreach (PnPRule rule in this.Rules)
            {
                try
                {
                    // Any exception from Validate marks the rule for removal. Nothing is reported
                    // to the caller.
                    rule.Validate(RuleEngine.ClassRuleExecutionContext);
                }
                catch
                {
                    wrongRules.Add(rule);
                }
            }

            foreach (PnPRule item in wrongRules)
            {
                this.Rules.Remove(item);
            }
        }

		#endregion
    }
}
