using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager.Acquisition;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.ProjectManager
{
	/// <summary>
	/// The Acquisition Manager manages all property aquisition rules associated with a project.
	/// </summary>
	internal class AcquisitionManager : ProjectService
	{
		#region Static Members

		private static string PROJECTTABLE = Project.PROJECTTABLE;
		private static string DRAWINGSTABLE = Project.DRAWINGSTABLE;
		private static string ACQUISITIONCOLUMN = Project.ACQUISITIONCOLUMN;
		/// <summary>
		/// The acquisition column holds comma-separated property names. A name prefixed with '#' is
		/// still waiting for its first acquisition, and a plain name records an overridden
		/// property.
		/// </summary>
		private const char ACQUISITIONCOLUMN_DELIM = ',';
		private const char ACQUISITIONCOLUMN_INIT_MARKER = '#';
		/// <summary>
		/// Used for splitting the <see cref="ACQUISITIONCOLUMN"/> column contents.
		/// </summary>
		private char[] ACQUISITIONCOLUMN_DELIM_ARRAY = new char[] { ACQUISITIONCOLUMN_DELIM };
		#endregion

		#region Members

		/// <summary>
		/// The project's <see cref="RuleManager"/>.
		/// </summary>
		private RuleManager RuleManager
		{
			get { return project.RuleManager; }
		}

		/// <summary>
		/// Used to track acquired columns.
		/// </summary>
		private Dictionary<PnPColumn, int> acquiredcolumns = new Dictionary<PnPColumn, int>();

		/// <summary>
		/// Controls whether the manager should allow property acquisition or not.
		/// </summary>
		private bool acquiringProperty;

		/// <summary>
		/// Gets or sets the acquiring property flag.
		/// </summary>
		public bool AcquiringProperty
		{
			get { return acquiringProperty; }
			set { acquiringProperty = value; }
		}

		#endregion

		#region Class Methods

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="project">Project.</param>
		protected internal AcquisitionManager(Project project) : base(project)
		{
			// Do nothing.
		}

		/// <summary>
		/// Initializes the AcquisitionManager.
		/// </summary>
		public override bool Initialize()
		{
			// The cache is cleared before rebuilding so that columns from an earlier load do not
			// remain. The subscription comes last, so link events only run against a filled cache.
			if (DataLinksManager == null) return false;

			// Clear the acquired columns cache.
			acquiredcolumns.Clear();

			// Initialize each acquisition rule and add a new Acquired column.
			foreach (PnPRule rule in Project.Rules) InitializeAcquisitionRule(rule);

			// Subscribe to DataLinks events.
			DataLinksManager.DataLinkOperationOccurred += new DataLinkEventHandler(DataLinksManager_DataLinkOperationOccurred);

			return true;
		}

		/// <summary>
		/// Terminates the AcquisitionManager.
		/// </summary>
		public override bool Terminate()
		{
			// Unsubscribing comes first, so no link event runs while the cache is being cleared.
			// Removing a newly created delegate works because delegates compare equal by target
			// and method.
			if (DataLinksManager == null) return false;

			// Unsubscribe to DataLinks events.
			DataLinksManager.DataLinkOperationOccurred -= new DataLinkEventHandler(DataLinksManager_DataLinkOperationOccurred);

			// Terminate each acquisition rule.
			foreach (PnPRule rule in Project.Rules) TerminateAcquisitionRule(rule);

			// Clear the acquired columns cache.
			acquiredcolumns.Clear();

			return true;
		}

		/// <summary>
		/// Initializes an acquisition rule.
		/// </summary>
		public void InitializeAcquisitionRule(PnPRule rule)
		{
			if (!(rule is PnPPropertyAcquisitionRule)) return;
			if (DataLinksManager == null) return;

			// Validation runs against the cache database, so the context is set first. Exceptions
			// are swallowed so Initialize can continue with the remaining rules. A rule that fails
			// validation gets no entry in the acquired set.
			try
			{
				// Set execution context.
				RuleManager.RuleEngine.ClassRuleExecutionContext.Database = CacheDatabase;

				// Validate acquisition rule.
				PnPPropertyAcquisitionRule acqrule = rule as PnPPropertyAcquisitionRule;
				acqrule.Validate(RuleManager.RuleEngine.ClassRuleExecutionContext);

				InitializeAcquiredColumn(acqrule);
			}
			catch
			{
				// Try to initialize all rules.
			}
		}

		/// <summary>
		/// Terminates an acquisition rule.
		/// </summary>
		/// <param name="rule"></param>
		public void TerminateAcquisitionRule(PnPRule rule)
		{
			// Do nothing.
		}

		/// <summary>
		/// Adds the rule's column to the acquired set only when the class table exists and carries
		/// the acquisition column. The dictionary serves as a set, and its value is always 0.
		/// </summary>
		private void InitializeAcquiredColumn(PnPPropertyAcquisitionRule rule)
		{
			PnPDatabase database = CacheDatabase;
			if (!database.Tables.Contains(rule.Classname)) return;
			PnPTable table = database.Tables[rule.Classname];
			if (!table.AllColumns.Contains(ACQUISITIONCOLUMN)) return;
			PnPColumn column = table.AllColumns[rule.ColumnName];
			if (!acquiredcolumns.ContainsKey(column)) acquiredcolumns.Add(column, 0);
		}

		/// <summary>
		/// Returns the names still waiting for first acquisition, without their '#'. A row whose
		/// acquisition column is null yields an empty collection.
		/// </summary>
		private StringCollection FindUninitializedProperties(PnPRow row)
		{
			StringCollection propnames = new StringCollection();
			if (row == null || row.Table == null) return propnames;

			string contents = (row.IsNull(ACQUISITIONCOLUMN) ? string.Empty : row[ACQUISITIONCOLUMN].ToString());
			string[] tokens = contents.Split(ACQUISITIONCOLUMN_DELIM_ARRAY);
			foreach (string token in tokens)
			{
				if (string.IsNullOrEmpty(token)) continue;
				// Marker tokens always come before plain ones because InitializeRow prepends them,
				// so the first token without '#' ends the pending list. For example,
				// "#Size,#Spec,Tag" yields Size and Spec.
				if (ACQUISITIONCOLUMN_INIT_MARKER != token[0]) break;
				propnames.Add(token.Substring(1));
			}

			return propnames;
		}

		/// <summary>
		/// Returns true if all uninitialized properties are initialized.
		/// </summary>
		/// <param name="row"></param>
		/// <param name="propertyNames"></param>
		/// <returns></returns>
		private bool MarkPropertyAsInitialized(PnPRow row, StringCollection propertyNames)
		{
			if (row == null || row.Table == null) return false;
			if (propertyNames == null) return false;
			if (row.IsNull(ACQUISITIONCOLUMN)) return false;

			int ctr = 0;
			string contents = (row[ACQUISITIONCOLUMN]).ToString();
			string[] tokens = contents.Split(ACQUISITIONCOLUMN_DELIM_ARRAY);

			// Rebuild ACQUISITIONCOLUMN Contents without property names that have been initialized.
			StringBuilder newContents = new StringBuilder(contents.Length);
			foreach (string token in tokens)
			{
				if (string.IsNullOrEmpty(token)) continue;

				// Skip this property name.
				if (ACQUISITIONCOLUMN_INIT_MARKER == token[0] && propertyNames.Contains(token.Substring(1)))
				{
					ctr++;
				}
				// Retain this property name.
				else
				{
					newContents.Append(token);
					newContents.Append(ACQUISITIONCOLUMN_DELIM);
				}
			}

			// Trim ACQUISITIONCOLUMN_DELIM characters from the end and save to Acquisition column.
			if (ctr > 0) row[ACQUISITIONCOLUMN] = newContents.ToString().TrimEnd(ACQUISITIONCOLUMN_DELIM_ARRAY);
			// The result is true only when the number removed equals the number requested. For
			// example, "#A,#B,C" with {A} becomes "#B,C" and returns true. A requested name
			// missing from the column, or listed twice in it, makes the result false. The column
			// is written only when something was removed.
			return (propertyNames.Count == ctr);
		}

		/// <summary>
		/// Re-aquires the acquisition values for a give row id.
		/// </summary>
		/// <param name="rowid"></param>
		private void InitializeProperties(int rowid)
		{
			// Test row for AcPpObject association.
			PpObjectIdArray idarray = DataLinksManager.FindAcPpObjectIds(rowid);
			// Rows not linked to any AcPp object are left untouched, markers included.
			if (idarray.Count == 0) return;

			// Get Table row.
			PnPRow row = CacheDatabase.GetRow(rowid);
			if (row == null || row.Table == null) return;

			// Test for row acquisition candidate.
			if (!row.Table.AllColumns.Contains(ACQUISITIONCOLUMN)) return;

			// Read all uninitialized property names from ACQUISITIONCOLUMN.
			StringCollection props = FindUninitializedProperties(row);

			// Initialize uninitialized properties.
			StringCollection propinit = new StringCollection();
			// Only properties whose refresh reports a value lose their '#' marker. The others stay
			// pending for the next link event on this row.
			foreach (string prop in props)
				if (RefreshAcquisitionValue(rowid, prop, true)) propinit.Add(prop);

			// Mark uninitialized properties as initialized in ACQUISITIONCOLUMN.
			MarkPropertyAsInitialized(row, propinit);
		}

		private void InitializeRow(int rowid)
		{
			// Get Table row.
			PnPRow row = CacheDatabase.GetRow(rowid);
			if (row == null || row.Table == null) return;

			// Test for row acquisition candidate.
			if (!row.Table.AllColumns.Contains(ACQUISITIONCOLUMN)) return;

			// Fill ACQUISITIONCOLUMN with all acquisition columns.
			StringBuilder contents = new StringBuilder();
			// Markers follow the table's column order and go before any existing contents. For
			// example, an existing "Tag" with acquired Size and Spec gives "#Size,#Spec,Tag". A
			// null column gives "#Size,#Spec". With no acquired columns and a null column, an
			// empty string is written.
			foreach (PnPColumn column in row.Table.AllColumns)
			{
				if (acquiredcolumns.ContainsKey(column))
				{
					contents.Append(ACQUISITIONCOLUMN_INIT_MARKER);
					contents.Append(column.Name);
					contents.Append(ACQUISITIONCOLUMN_DELIM);
				}
			}

			// Append initial contents.
			if (!row.IsNull(ACQUISITIONCOLUMN)) contents.Append(row[ACQUISITIONCOLUMN]);

			// Trim ACQUISITIONCOLUMN_DELIM characters from the end and save to Acquisition column.
			row[ACQUISITIONCOLUMN] = contents.ToString().TrimEnd(ACQUISITIONCOLUMN_DELIM_ARRAY);
		}

		private void DataLinksManager_DataLinkOperationOccurred(object sender, DataLinkEventArgs e)
		{
			// Relationship events refresh both rows because either one may be the acquiring side.
			// RowAdded only writes markers, and RowModified or RowDeleted retry the pending
			// properties.
			if (DataLinkAction.RelationshipCreated == e.Action || DataLinkAction.RelationshipModified == e.Action)
			{
				// Refresh property values on both sides of the relationship.
				InitializeProperties(e.Relationship.RowId1);
				InitializeProperties(e.Relationship.RowId2);
			}
			else if (DataLinkAction.RowAdded == e.Action)
			{
				// Fill ACQUISITIONCOLUMN.
				InitializeRow(e.RowId);
			}
			else if (DataLinkAction.RowModified == e.Action || e.Action == DataLinkAction.RowDeleted)
			{
				// Refresh property values of the row.
				InitializeProperties(e.RowId);
			}
		}

		public bool SetAcquisitionSource(Acquisition.PnPObjectProperty property, PnPProperty sourceProperty, bool? initializeOnly, PnPAcquisitionRelationship relConstraint)
		{
			if (property == null) return false;

			// Validate target.
			if (!property.Validate()) return false;

			// Validate source.
			if (sourceProperty != null && !sourceProperty.Validate()) return false;

			// Validate relationship constraint.
			if (relConstraint != null && !relConstraint.Validate()) return false;

			// Source and target cannot be the same.
			if (property.Equals(sourceProperty)) return false;

			// Check for existing acquisition definition for property.
			PnPTrigger trigger = RuleManager.FindTrigger(property.ClassName, property.PropertyName);
			PnPRule rule;
			if (trigger != null)
			{
				// Dissociate existing acquisition definition from property.
				rule = Project.Rules[trigger.RuleName];
				// The old rule and trigger are removed before the loop test, so the backward walk
				// in IsAcquisitionLooping stops at the target. The trigger object itself is reused
				// below with a new RuleName and Name.
				Project.Rules.Remove(rule);
				Project.Triggers.Remove(trigger);
				trigger.RuleName = null;
			}

			// Return if removing acquisition. 
			if (sourceProperty == null) return true;

			// Test for acquisition loop.
			if (IsAcquisitionLooping(property, sourceProperty)) return false;

			// Declare Acquisition Rule and Trigger.
			if (trigger == null) trigger = new PnPTrigger();

			// Create Acquisition rule.
			PnPPropertyAcquisitionRule acqrule = new PnPPropertyAcquisitionRule();
			acqrule.Classname = property.ClassName;
			acqrule.ColumnName = property.PropertyName;

			// Create property acquisition element.
			if (sourceProperty is Acquisition.PnPObjectProperty)
			{
				Acquisition.PnPObjectProperty sourceObjProperty = sourceProperty as Acquisition.PnPObjectProperty;
				// Object-property sources fire on the source class table with a Related target.
				// Project and drawing sources fire on PROJECTTABLE or DRAWINGSTABLE with a Rule
				// target.
				trigger.TableName = sourceObjProperty.ClassName;
				trigger.Target = PnPTargetObject.Related;

				// PnPRelatedTableColumn carries the roles and relationship type of the constraint.
				// PnPAnyRelatedTableColumn carries only the table and column.
				if (relConstraint != null)
				{
					PnPRelatedTableColumn relrule = new PnPRelatedTableColumn();
					relrule.TableName = sourceObjProperty.ClassName;
					relrule.ColumnName = sourceObjProperty.PropertyName;
					relrule.TargetRole = relConstraint.TargetRoleName;
					relrule.SourceRole = relConstraint.SourceRoleName;
					relrule.RelationshipTypeName = relConstraint.RelationshipTypeName;
					acqrule.Operator = relrule;
				}
				else
				{
					PnPAnyRelatedTableColumn relrule = new PnPAnyRelatedTableColumn();
					relrule.TableName = sourceObjProperty.ClassName;
					relrule.ColumnName = sourceObjProperty.PropertyName;
					acqrule.Operator = relrule;
				}
			}
			else if (sourceProperty is Acquisition.PnPProjectProperty)
			{
				Acquisition.PnPProjectProperty projectProperty = sourceProperty as Acquisition.PnPProjectProperty;
				trigger.TableName = PROJECTTABLE;
				trigger.Target = PnPTargetObject.Rule;

				PnPProjectProperty acqexpr = new PnPProjectProperty();
				acqexpr.CategoryName = projectProperty.CategoryName;
				acqexpr.PropertyName = projectProperty.PropertyName;
				acqrule.Operator = acqexpr;
			}
			else if (sourceProperty is Acquisition.PnPDrawingProperty)
			{
				Acquisition.PnPDrawingProperty drawingProperty = sourceProperty as Acquisition.PnPDrawingProperty;
				trigger.TableName = DRAWINGSTABLE;
				trigger.Target = PnPTargetObject.Rule;

				PnPDrawingProperty acqexpr = new PnPDrawingProperty();
				acqexpr.CategoryName = drawingProperty.CategoryName;
				acqexpr.PropertyName = drawingProperty.PropertyName;
				acqrule.Operator = acqexpr;
			}

			// Common rule/trigger settings.
			acqrule.Name = property.ToString() + '_' + acqrule.GetType().Name;
			// A null initializeOnly leaves the new rule's own default in place.
			if (initializeOnly.HasValue) acqrule.InitializeOnly = initializeOnly.Value;
			trigger.Action = PnPTriggerAction.Update;
			trigger.RuleName = acqrule.Name;
			// Rule name is the target's ToString() plus "_PnPPropertyAcquisitionRule". Trigger
			// name is the source table name plus "_Update_" plus the rule name.
			trigger.Name = trigger.TableName + '_' + Enum.GetName(typeof(PnPTriggerAction), trigger.Action) + '_' + acqrule.Name;

			// Save Acquisition rule in Project.
			if (Project.Rules.Contains(acqrule.Name)) Project.Rules.Remove(acqrule.Name);
			// Any entry with the same name is removed first, so redefining replaces the rule and
			// trigger instead of adding a second one.
			Project.Rules.Add(acqrule);

			// Save trigger in Project.
			if (Project.Triggers.Contains(trigger.Name)) Project.Triggers.Remove(trigger.Name);
			Project.Triggers.Add(trigger);

			// Initialize/validate the property rule.
			InitializeAcquisitionRule(acqrule);

			// Auto-sort triggers.
			RuleManager.SortTriggers();

			return true;
		}

		/// <summary>
		/// Detects acquisition looping.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="sourceProperty"></param>
		/// <returns></returns>
		private bool IsAcquisitionLooping(Acquisition.PnPObjectProperty property, PnPProperty sourceProperty)
		{
			// Return if either the target or source propertys are empty.
			if (property == null || sourceProperty == null) return false;

			// Only Table property loops are detected. All others are considered safe.
			if (!(sourceProperty is Acquisition.PnPObjectProperty)) return false;

			// Walk backward up the acquisition chain to see if the current source is the target.
			Acquisition.PnPObjectProperty curSourceProperty = null;
			// Follows source-to-source through existing definitions until one is missing or is not
			// an object property. Only the last object property reached is compared with the
			// target. For example, with target A and source B, where B acquires from C and C from
			// A, the walk passes C and then A. It stops at A because A's definition is already
			// removed, so the result is true. If B has no definition, curSourceProperty stays null
			// and the result is false.
			Acquisition.PnPObjectProperty newSourceProperty = sourceProperty as Acquisition.PnPObjectProperty;
			PnPAcquisitionDefinition acqdef = GetAcquisitionDefinition(newSourceProperty);
			while (acqdef != null && acqdef.SourceProperty != null)
			{
				if (acqdef.SourceProperty is Acquisition.PnPObjectProperty) curSourceProperty = acqdef.SourceProperty as Acquisition.PnPObjectProperty;
				else return false;
				acqdef = GetAcquisitionDefinition(curSourceProperty);
			}

			// Return the result of the loop test.
			return property.Equals(curSourceProperty);
		}

		/// <summary>
		/// Determines if the property is configured for acquisition.
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		public bool IsAcquisitionProperty(Acquisition.PnPObjectProperty property)
		{
			// Validate target.
			if (property == null || !property.Validate()) return false;

			// Database validation.
			PnPDatabase database = CacheDatabase;
			if (database == null || !database.Tables.Contains(property.ClassName)) return false;

			PnPTable table = database.Tables[property.ClassName];
			if (!table.AllColumns.Contains(property.PropertyName)) return false;
			// Both conditions are required: the column must be in the acquired set and a derived
			// trigger must exist.
			return acquiredcolumns.ContainsKey(table.AllColumns[property.PropertyName]) && (RuleManager.FindTriggerDerived(property.ClassName, property.PropertyName) != null);
		}

		public bool IsAcquisitionProperty(string className, string propertyName)
		{
			return IsAcquisitionProperty(new Acquisition.PnPObjectProperty(className, propertyName));
		}

		/// <summary>
		/// Returns true unless propname appears as a plain token, compared case-insensitively,
		/// which means unless it is recorded as overridden. A pending "#Name" token does not match,
		/// and a missing or null column also counts as acquired. On a match, idx is that token's
		/// index. Otherwise idx is -1 when the column is absent or null, and tokens.Length after a
		/// full scan.
		/// </summary>
		private bool IsAcquiredProperty(PnPRow row, string propname, out string[] tokens, out int idx)
		{
			bool ret = true;
			idx = -1;
			tokens = null;

			if (row.Table.AllColumns.Contains(ACQUISITIONCOLUMN) && !row.IsNull(ACQUISITIONCOLUMN))
			{
				// Get Acquisition column contents.
				string contents = (string)row[ACQUISITIONCOLUMN];

				// Get acquired properties.
				tokens = contents.Split(ACQUISITIONCOLUMN_DELIM);

				// Search for propertyname.
				idx = 0;
				while (idx < tokens.Length)
				{
					if (propname.Equals(tokens[idx], StringComparison.InvariantCultureIgnoreCase))
					{
						ret = false;
						break;
					}
					idx++;
				}
			}

			return ret;
		}

		internal bool IsAcquiredProperty(PnPRow row, string propname)
		{
			int idx = -1;
			string[] tokens = null;
			return IsAcquiredProperty(row, propname, out tokens, out idx);
		}

		public bool SetAcquisitionStatus(int rowid, string propertyName, AcquisitionStatus status)
		{
			if (string.IsNullOrEmpty(propertyName)) return false;

			// Get row.
			PnPRow row = CacheDatabase.GetRow(rowid);
			if (row == null || row.Table == null) return false;

			// Is this an acquisition property?
			if (!IsAcquisitionProperty(row.Table.Name, propertyName)) return false;

			// Acquisition Naming Policy (NOTE: a valid TDB is already asserted).
			if (!row.Table.AllColumns.Contains(ACQUISITIONCOLUMN)) return false;

			// Overidden writes the plain name into the column. Any other status puts an empty
			// string in place of the matched token, which removes it.
			string acqprop = (0 != (status & AcquisitionStatus.Overidden)) ? propertyName : string.Empty;
			string acqcol = string.Empty;
			if (!row.IsNull(ACQUISITIONCOLUMN))
			{
				string acquisitionpropertynames = (string)row[ACQUISITIONCOLUMN];
				string[] tokens = acquisitionpropertynames.Split(ACQUISITIONCOLUMN_DELIM_ARRAY);
				bool found = false;
				foreach (string token in tokens)
				{
					// Adds a delimiter only when the text built so far does not already end in
					// one, so clearing a middle token leaves no double comma. For example,
					// clearing B in "A,B,C" builds "A", then "A,", then "A,C".
					if (!string.IsNullOrEmpty(acqcol) && acqcol[acqcol.Length - 1] != ACQUISITIONCOLUMN_DELIM) 
						acqcol += ACQUISITIONCOLUMN_DELIM;

					// Matching is case-insensitive and compares whole tokens only, so a pending
					// "#Tag" is not matched by "Tag" and stays in the column. Clearing the last
					// token leaves a trailing delimiter, as in "#Size,Tag" becoming "#Size,". The
					// readers skip the resulting empty token.
					if (string.Equals(token, propertyName, StringComparison.InvariantCultureIgnoreCase))
					{
						acqcol += acqprop;
						found = true;
					}
					else acqcol += token;
				}
				if (!found && !string.IsNullOrEmpty(acqprop)) acqcol += ACQUISITIONCOLUMN_DELIM + acqprop;
			}
			else acqcol = acqprop;

			row.BeginEdit();
			row[ACQUISITIONCOLUMN] = acqcol;
			row.EndEdit();

			return true;
		}

		public AcquisitionStatus? GetAcquisitionStatus(int rowid, string propertyName)
		{
			// Test propertyName.
			if (string.IsNullOrEmpty(propertyName)) return null;

			// Get row.
			PnPRow row = CacheDatabase.GetRow(rowid);
			if (row == null || row.Table == null) return null;

			return GetAcquisitionStatus(row, propertyName);
		}

		public AcquisitionStatus? GetAcquisitionStatus(PnPRow row, string propertyName)
		{
			// Test propertyName.
			if (string.IsNullOrEmpty(propertyName)) return null;

			// Validate Row & Table.
			if (row == null || row.Table == null) return null;

			// Is this an acquisition property?
			if (!IsAcquisitionProperty(row.Table.Name, propertyName)) return null;

			// True here means the property is not recorded as overridden.
			if (IsAcquiredProperty(row, propertyName))
			{
				AcquisitionStatusHelper helper = new AcquisitionStatusHelper();
				AcquisitionStatus status = AcquisitionStatus.Acquiring;

				// Find trigger and rule.
				PnPTrigger trigger = RuleManager.FindTriggerDerived(row, propertyName);
				if (trigger != null && Project.Rules.Contains(trigger.RuleName))
				{

					// Test acquisition definition rule.
					PnPPropertyAcquisitionRule acqdef = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
					if (acqdef != null && acqdef.Operator != null)
					{
						if (acqdef.NotOverridable) status |= AcquisitionStatus.NotOverridable;

						// Set execution context.
						RuleManager.RuleEngine.ClassRuleExecutionContext.ProjectObject = Project;
						RuleManager.RuleEngine.ClassRuleExecutionContext.Database = DataLinksManager.GetPnPDatabase();
						RuleManager.RuleEngine.ClassRuleExecutionContext.Table = row.Table;
						RuleManager.RuleEngine.ClassRuleExecutionContext.Row = row;
						// The operator is executed only so that variable failures are captured by
						// the helper. The last failure adds NoSource or MultipleSource to the
						// Acquiring status.
						RuleManager.RuleEngine.ClassRuleExecutionContext.GetVariableValueFailed += new GetVariableValueFailedHandler(helper.GetVariableValueFailed);

						// Execute rule.
						acqdef.Operator.Execute(RuleManager.RuleEngine.ClassRuleExecutionContext);

						RuleManager.RuleEngine.ClassRuleExecutionContext.GetVariableValueFailed -= new GetVariableValueFailedHandler(helper.GetVariableValueFailed);
						if (helper.LastAcquisitionStatus != null) status |= helper.LastAcquisitionStatus.Value;
					}
				}

				// Acquiring property.
				return status;
			}

			// Overidden property.
			return AcquisitionStatus.Overidden;
		}

		/// <summary>
		/// Keeps only the most recent failure reported during one execution. FailedUnassigned and
		/// FailedNoSource map to NoSource, FailedUnresolvable maps to MultipleSource, and any other
		/// status clears the mapped flag.
		/// </summary>
		private class AcquisitionStatusHelper
		{
			internal VariableOperationStatus? LastVaribleOperationStatus;
			internal AcquisitionStatus? LastAcquisitionStatus;

			internal void GetVariableValueFailed(object sender, VariableOperationFailedEventArgs e)
			{
				LastVaribleOperationStatus = e.Status;
				switch (e.Status)
				{
				case VariableOperationStatus.FailedUnassigned:
				case VariableOperationStatus.FailedNoSource:
					LastAcquisitionStatus = AcquisitionStatus.Acquiring | AcquisitionStatus.NoSource;
					break;
				case VariableOperationStatus.FailedUnresolvable:
					LastAcquisitionStatus = AcquisitionStatus.Acquiring | AcquisitionStatus.MultipleSource;
					break;
				default:
					LastAcquisitionStatus = null;
					break;
				}
			}
		}

		public bool SetAcquisitionIsInitializeOnly(Acquisition.PnPObjectProperty property, bool initializeOnly)
		{
			// Validate target.
			if (property == null || !property.Validate()) return false;

			// Check for existing acquisition definition rule for property.
			PnPTrigger trigger = RuleManager.FindTrigger(property.ClassName, property.PropertyName);
			if (trigger == null) return false;

			// Test acquisition definition rule.
			PnPPropertyAcquisitionRule acqdef = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
			if (acqdef == null) return false;

			// Set initialize only flag.
			acqdef.InitializeOnly = initializeOnly;
			return true;
		}

		public bool? GetAcquisitionIsInitializeOnly(Acquisition.PnPObjectProperty property)
		{
			// Validate target.
			if (property == null || !property.Validate()) return null;

			// Check for existing acquisition definition rule for property.
			PnPTrigger trigger = RuleManager.FindTriggerDerived(property.ClassName, property.PropertyName);
			if (trigger == null) return null;

			// Test acquisition definition rule.
			PnPPropertyAcquisitionRule acqdef = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
			if (acqdef == null) return null;

			// Return initialize only flag.
			return acqdef.InitializeOnly;
		}

		public bool AddAcquisitionDefinition(PnPAcquisitionDefinition definition)
		{
			if (definition == null || !definition.Validate()) return false;

			return SetAcquisitionSource(definition.TargetProperty, definition.SourceProperty, 
				definition.InitializeOnly, definition.RelationshipConstraint);
		}

		public bool RemoveAcquisitionDefinition(Acquisition.PnPObjectProperty property)
		{
			return SetAcquisitionSource(property, null, null, null);
		}

		public List<PnPAcquisitionDefinition> GetAcquisitionDefinitions()
		{
			List<PnPAcquisitionDefinition> ret = new List<PnPAcquisitionDefinition>();

			// Enumerate triggers.
			foreach (PnPTrigger trigger in Project.Triggers)
			{
				// null rule name?
				if (Project.Rules.Contains(trigger.RuleName))
				{
					PnPRule rule = Project.Rules[trigger.RuleName];
					PnPPropertyAcquisitionRule acqrule = rule as PnPPropertyAcquisitionRule;

					// Acquisition definition?
					if (acqrule != null)
					{
						PnPProperty acqsource = null;
						PnPAcquisitionRelationship acqrelconstraint = null;

						// PnPAnyRelatedTableColumn.
						if (acqrule.Operator is PnPAnyRelatedTableColumn)
						{
							PnPAnyRelatedTableColumn acqexpr = acqrule.Operator as PnPAnyRelatedTableColumn;
							acqsource = new Acquisition.PnPObjectProperty(acqexpr.TableName, acqexpr.ColumnName);
						}

						// PnPRelatedTableColumn
						else if (acqrule.Operator is PnPRelatedTableColumn)
						{
							PnPRelatedTableColumn acqexpr = acqrule.Operator as PnPRelatedTableColumn;
							acqsource = new Acquisition.PnPObjectProperty(acqexpr.TableName, acqexpr.ColumnName);
							acqrelconstraint = new PnPAcquisitionRelationship(acqexpr.TargetRole, acqexpr.SourceRole, acqexpr.RelationshipTypeName);
						}

						// PnPProjectProperty
						else if (acqrule.Operator is PnPProjectProperty)
						{
							PnPProjectProperty acqexpr = acqrule.Operator as PnPProjectProperty;
							acqsource = new Acquisition.PnPProjectProperty(acqexpr.CategoryName, acqexpr.PropertyName);
						}

						// PnPDrawingProperty
						else if (acqrule.Operator is PnPDrawingProperty)
						{
							PnPDrawingProperty acqexpr = acqrule.Operator as PnPDrawingProperty;
							acqsource = new Acquisition.PnPDrawingProperty(acqexpr.CategoryName, acqexpr.PropertyName);
						}

						PnPAcquisitionDefinition definition = new PnPAcquisitionDefinition(new Acquisition.PnPObjectProperty(acqrule.Classname, acqrule.ColumnName),
							acqsource, acqrule.InitializeOnly, acqrelconstraint);
						ret.Add(definition);
					}
				}
			}

			return ret;
		}

		public PnPAcquisitionDefinition GetAcquisitionDefinition(Acquisition.PnPObjectProperty property)
		{
			// Validate target.
			if (property == null) return null;
			if (!property.Validate()) return null;

			// Determine if column is acquisition.
			if (!IsAcquisitionProperty(property)) return null;

			// Find trigger and rule.
			PnPTrigger trigger = RuleManager.FindTrigger(property.ClassName, property.PropertyName);
			if (trigger == null || !Project.Rules.Contains(trigger.RuleName)) return null;

			// Test acquisition definition rule.
			PnPPropertyAcquisitionRule acqdef = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
			if (acqdef == null || acqdef.Operator == null) return null;

			PnPProperty propertySource = null;
			PnPAcquisitionRelationship acqrelconstraint = null;

			// PnPAnyRelatedTableColumn.
			if (acqdef.Operator is PnPAnyRelatedTableColumn)
			{
				PnPAnyRelatedTableColumn relprop = acqdef.Operator as PnPAnyRelatedTableColumn;
				propertySource = new Acquisition.PnPObjectProperty(relprop.TableName, relprop.ColumnName);
			}
			// PnPRelatedTableColumn
			else if (acqdef.Operator is PnPRelatedTableColumn)
			{
				PnPRelatedTableColumn relprop = acqdef.Operator as PnPRelatedTableColumn;
				propertySource = new Acquisition.PnPObjectProperty(relprop.TableName, relprop.ColumnName);
				acqrelconstraint = new PnPAcquisitionRelationship(relprop.TargetRole, relprop.SourceRole, relprop.RelationshipTypeName);
			}
			// PnPProjectProperty
			else if (acqdef.Operator is PnPProjectProperty)
			{
				PnPProjectProperty ownerprop = acqdef.Operator as PnPProjectProperty;
				propertySource = new Acquisition.PnPProjectProperty(ownerprop.CategoryName, ownerprop.PropertyName);
			}
			else if (acqdef.Operator is PnPDrawingProperty)
			{
				PnPDrawingProperty ownerprop = acqdef.Operator as PnPDrawingProperty;
				propertySource = new Acquisition.PnPDrawingProperty(ownerprop.CategoryName, ownerprop.PropertyName);
			}

			PnPAcquisitionDefinition ret = new PnPAcquisitionDefinition(property, propertySource, acqdef.InitializeOnly, acqrelconstraint);
			return ret;
		}

		public bool RefreshAcquisitionValue(int rowid, string propertyName)
		{
			return RefreshAcquisitionValue(rowid, propertyName, false);
		}

		private bool RefreshAcquisitionValue(int rowid, string propertyName, bool initializing)
		{
			if (string.IsNullOrEmpty(propertyName)) return false;

			// Get row.
			PnPRow row = CacheDatabase.GetRow(rowid);
			if (row == null || row.Table == null) return false;

			// Is this an acquisition property?
			if (!IsAcquisitionProperty(row.Table.Name, propertyName)) return false;

			// Find trigger and rule.
			PnPTrigger trigger = RuleManager.FindTriggerDerived(row, propertyName);
			if (trigger != null && Project.Rules.Contains(trigger.RuleName))
			{
				bool valueset = true;
			
				// Execute trigger.
				try
				{
					// Test acquisition definition rule.
					PnPPropertyAcquisitionRule acqdef = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
					if (acqdef != null)
					{
						// Create helper.
						AcquisitionStatusHelper helper = new AcquisitionStatusHelper();
						RuleManager.RuleEngine.ClassRuleExecutionContext.GetVariableValueFailed += new GetVariableValueFailedHandler(helper.GetVariableValueFailed);
						RuleManager.RuleEngine.ExecuteRule(acqdef, row);
						RuleManager.RuleEngine.ClassRuleExecutionContext.GetVariableValueFailed -= new GetVariableValueFailedHandler(helper.GetVariableValueFailed);

						VariableOperationStatus? status = helper.LastVaribleOperationStatus;
						// Only FailedNoSource counts as not set. An unresolvable source, or no
						// reported failure at all, counts as set.
						valueset = (null == status || VariableOperationStatus.FailedNoSource != status);

						// Reset acquisition status if property not found.
						if (valueset)
						{
							// For initialize-only rules, a value set during initialization records
							// the property as overridden. After that, IsAcquiredProperty reports
							// it as no longer acquired.
							if (initializing && acqdef.InitializeOnly) SetAcquisitionStatus(rowid, propertyName, AcquisitionStatus.Overidden);
						}
					}
				}
				catch (Exception)
				{
					// The value is considered not set if the acquisition rule cannot be 
					// accessed or throws.
					valueset = false;
				}

				return valueset;
			}

			return false;
		}

		/// <summary>
		/// This call-in method applies Acquisition Rules present on rows that are intersected by a drawing.
		/// </summary>
		/// <param name="dwgId">Drawing row id.</param>
		/// <param name="tblNames">Names of the tables whose rows linked to the drawing are processed.</param>
		/// <returns>True if acquisition rules are successfully applied.</returns>
		public bool UpdateExternalAcquisitionValues(int dwgId, StringCollection tblNames)
		{
			// Invalid parameters?
			if (DataLinksManager == null || CacheDatabase == null || dwgId == -1) return false;

			bool ret = true;
			// Assert a no update/timestamp scope for the current project.
			using (new ProjectTimestampScope(project))
			{
				// Any exception stops processing of the remaining tables and rows and makes the
				// result false. The timestamp scope is disposed either way.
				try
				{
					// Process project triggers.
					RuleManager.RuleEngine.ProcessTriggers(RuleManager.Project.ProjectRow, PnPTargetObject.Rule, dwgId);

					// Process drawing triggers.
					if (CacheDatabase.Tables.Contains(DRAWINGSTABLE))
					{
						PnPRow row = CacheDatabase.Tables[DRAWINGSTABLE].Rows.Find(dwgId);
						RuleManager.RuleEngine.ProcessTriggers(row, PnPTargetObject.Rule, dwgId);
					}

					// Process related row triggers.
					if (tblNames != null)
					{
						foreach (string tblName in tblNames)
						{
							// NOTE: tblNames parameter may specify tables that are private to the dwgId.
							if (!CacheDatabase.Tables.Contains(tblName)) continue;

							PnPRowIdArray linkedRowIds = DataLinksManager.SelectAcPpRowIds(dwgId, tblName);

							foreach (int rowId in linkedRowIds)
							{
								// Skip rows that are not linked to any other AcPpObjects.
								PpObjectIdArray ppidarray = DataLinksManager.FindAcPpObjectIds(rowId);
								if (ppidarray.Count < 2) continue;

								RuleManager.RuleEngine.ProcessTriggers(CacheDatabase.GetRow(rowId), PnPTargetObject.Related, dwgId);
							}
						}
					}
				}
				catch (Exception)
				{
					ret = false;
				}
			}

			return ret;
		}

		#endregion
	}
}
