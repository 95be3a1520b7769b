/*
 * Keeps a project's settings in step between the project XML document and the plant database
 * behind DataLinksManager. Triggers and data views are serialized into and out of child elements
 * of the XML root. Acquisition calls are passed straight to AcquisitionManager. Project variables
 * and picklists are read and written as rows of project tables, with localized names kept in the
 * owner project's string table. Symbol picklists are tied to class rules: AddSymbolSelectPicklist
 * creates a rule whose switch operator maps column values to styles, and the Picklists getter
 * reads the styles back from that switch's cases. WriteHintToDictionary records drawing hint data
 * in a drawing's named object dictionary.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Configuration;
using Autodesk.AutoCAD.Interop;
using System.Data;
using System.IO;
using System.Text;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.ProjectManager.Acquisition;
using Autodesk.ProcessPower.ProjectManager.SymbolPicklists;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Autodesk.ProcessPower.ProjectManager
{
	public abstract partial class Project : XmlDocument
	{
		/// <summary>
		/// Serializes Triggers to a memory stream, parses it into a scratch document, and puts its
		/// root into this document as the PROJECTTRIGGERS element. Any exception is swallowed. The
		/// replace or append is the last step, so a failure before it leaves the existing trigger
		/// element untouched.
		/// </summary>
		private void SaveTriggers()
		{
		  MemoryStream ms = null;
			try
		    {
				ms = new MemoryStream();
		        Triggers.ToXmlStream(ms);
		        // Rewinds the stream after writing; without this, Load would start reading at the
		        // end of the stream and fail.
		        ms.Position = 0;

		        XmlDocument doc = new XmlDocument();

		        doc.Load(ms);
				ms.Close();

		        XmlElement e = doc.DocumentElement;
		        // The parsed root belongs to the scratch document, so it must be imported (deep)
		        // before it can be inserted here; appending a foreign node throws.
		        XmlNode f = this.ImportNode(e, true);

		        // The imported root element is stored without any attributes.
		        if (f is XmlElement)
		        {
		            ((XmlElement)f).RemoveAllAttributes();
		        }

		        // Searches relative to the document root. Replacing an existing node keeps its
		        // position among its siblings; a first save appends it at the end instead.
		        XmlNode nRules = this.DocumentElement.SelectSingleNode(PROJECTTRIGGERS);

		        if (nRules != null)
		        {
		            nRules.ParentNode.ReplaceChild(f, nRules);
		        }
		        else
		        {
		            this.DocumentElement.AppendChild(f);
		        }
		    }
		    catch (Exception)
		    {
		    }
		    finally
		    {
				ms.Dispose();
		    }
		    
		}
        

        /// <summary>
        /// Reverses SaveTriggers: writes the stored PROJECTTRIGGERS element, itself included, to a
        /// stream and rebuilds a PnPTriggersCollection from it. When the element is absent, or any
        /// step throws, the current m_triggers is left as it was.
        /// </summary>
        private void LoadTriggers()
        {
            try
            {
                XmlNode nTriggers = DocumentElement.SelectSingleNode(PROJECTTRIGGERS);

                if (nTriggers != null)
                {
                	String s = nTriggers.InnerXml;
                    MemoryStream ms = new MemoryStream();

                    // The writer uses the encoding named in this document's XML declaration (see
                    // Encoding), so the bytes match what that declaration says.
                    XmlTextWriter textWriter = new XmlTextWriter(ms, this.Encoding);

                    nTriggers.WriteTo(textWriter);
                    textWriter.Flush();
                    // Flushes and rewinds the stream so FromXmlStream reads from the first byte.
                    ms.Position = 0;

                    PnPTriggersCollection triggers = PnPTriggersCollection.FromXmlStream(ms);

                    textWriter.Close();

					// The field is replaced only after parsing succeeds. Triggers are then
					// re-sorted, so the rule manager sees them in its own order.
					m_triggers = triggers;
                    this.RuleManager.SortTriggers();
                }
            }
            catch (Exception)
            {
            }
        }

		/// <summary>
		/// Returns the encoding declared in the XML declaration when that declaration is the
		/// document's first child. Without a declaration, or when GetEncoding rejects the declared
		/// name, it falls back to UTF-8.
		/// </summary>
		Encoding Encoding
		{
			get
			{
					Encoding result = Encoding.UTF8;

					XmlDeclaration xmldecl = this.FirstChild as XmlDeclaration;

					if (xmldecl != null)
					{
						try
						{
							result = Encoding.GetEncoding(xmldecl.Encoding);
						}
						catch { }
					}

					return result;
			}
		}

		#region Public Methods
		
		///<summary>
		/// Sets an acquisition data source for the specified property
		/// </summary>
		/// <param name="property">The target acquisition property</param>
		/// <param name="sourceProperty">The acquisition source</param>
		/// <param name="initializeOnly">Refreshes data only when the target object is created</param>
		/// Setting this to false, will cause the property to always refresh whenever the target object is opened
		/// and change the dialog box to "read-only"
		/// Specifying null will cause the current value of the existing object to be left unchanged (still retrieving the new value from the shown source)
		/// <param name="relConstraint">If specified, will modify the relationship condition</param>
		/// <returns>true if succeed or false if failed
		/// Note: Failure may result from processing errors or the property previously defined as acquisition satus
		/// </returns>
		public bool SetAcquisitionSource(Acquisition.PnPObjectProperty property, PnPProperty sourceProperty, bool? initializeOnly, PnPAcquisitionRelationship relConstraint)
	
		{
			// This and the other acquisition members below are plain pass-throughs. They do no
			// checks of their own, and their results and exceptions come directly from
			// AcquisitionManager.
			return AcquisitionManager.SetAcquisitionSource(property, sourceProperty, initializeOnly, relConstraint);
        }
		
		/// <summary>
		/// Checks if a property has acquisition status 
		/// </summary>
		/// <param name="property">The target property to check</param>
		/// <returns>true if succeed</returns>
		public bool IsAcquisitionProperty(Acquisition.PnPObjectProperty property)
		{
			return AcquisitionManager.IsAcquisitionProperty(property);
		}

		///<summary>
		/// Checks if a property has acquisition status 
		/// </summary>
		/// <param name="className">The class to check</param>
		/// <param name="propertyName">The property to check</param>
		/// <returns>true if the property is marked as acquisition</returns>
		public bool IsAcquisitionProperty(string className, string propertyName)
		{
			return AcquisitionManager.IsAcquisitionProperty(className, propertyName);
		}

		/// <summary>
		/// Set the acquisition status of a specified property of a row
		/// </summary>
		/// <param name="rowid">The row id</param>
		/// <param name="propertyName">The property name</param>
		/// <param name="status">The acquisition status to set</param>
		/// <returns>true if succeed</returns>
		public bool SetAcquisitionStatus(int rowid, string propertyName, AcquisitionStatus status)
		{
			return AcquisitionManager.SetAcquisitionStatus(rowid, propertyName, status);
		}

		/// <summary>
		/// Gets the acquisition status of the specified property of a row
		/// </summary>
		/// <param name="rowid">The id of the row</param>
		/// <param name="propertyName">The name of the property</param>
		/// <returns>Null if the property is not acquisition</returns>
		public AcquisitionStatus? GetAcquisitionStatus(int rowid, string propertyName)
		{
			return AcquisitionManager.GetAcquisitionStatus(rowid, propertyName);
		}

        /// <summary>
        /// Same as GetAcquisitionStatus, but takes the row object rather than its id and calls
        /// AcquisitionManager's row-based overload.
        /// </summary>
        public AcquisitionStatus? GetAcquisitionStatusRow(PnPRow row, string propertyName)
        {
            return AcquisitionManager.GetAcquisitionStatus(row, propertyName);
        }
		///<summary>
		/// Key method. This methods sets or resets an acquisition per-designated target and source
		/// </summary>
		/// <param name="property">The target acquisition property</param>
		/// <param name="initializeOnly">Refreshes data only when the target object is created</param>
		/// <returns>true if succeed</returns>
		public bool SetAcquisitionIsInitializeOnly(Acquisition.PnPObjectProperty property, bool initializeOnly)
		{
			return AcquisitionManager.SetAcquisitionIsInitializeOnly(property, initializeOnly);
		}

		/// <summary>
		/// The nullable result is passed through unchanged from AcquisitionManager.
		/// </summary>
		public bool? GetAcquisitionIsInitializeOnly(Acquisition.PnPObjectProperty property)
		{
			return AcquisitionManager.GetAcquisitionIsInitializeOnly(property);
		}
		///<summary>
		/// Add an acquisition definition from an existing Acquisition property
		/// 
		/// </summary>
		/// <param name="definition"></param>
		/// <returns></returns>
		public bool AddAcquisitionDefinition(PnPAcquisitionDefinition definition)
		{
			return AcquisitionManager.AddAcquisitionDefinition(definition);
		}
		
		/// <summary>
		/// Removes an acquisition definition
		/// </summary>
		/// <param name="property"></param>
		/// <returns>true if successful</returns>
		public bool RemoveAcquisitionDefinition(Acquisition.PnPObjectProperty property)
		{
			return AcquisitionManager.RemoveAcquisitionDefinition(property);
		}
		
		/// <summary>
		/// Gets a list of all acquisition definitions
		/// </summary>
		/// <returns></returns>
		public List<PnPAcquisitionDefinition> GetAcquisitionDefinitions()
		{
			return AcquisitionManager.GetAcquisitionDefinitions();
		}
		
		
		public PnPAcquisitionDefinition GetAcquisitionDefinition(Acquisition.PnPObjectProperty property)
		{
			return AcquisitionManager.GetAcquisitionDefinition(property);
		}
		
		/// <summary>
		/// Delegates to AcquisitionManager, identifying the value by row id and property name.
		/// </summary>
		public bool RefreshAcquisitionValue(int rowid, string propertyName)
		{
			return AcquisitionManager.RefreshAcquisitionValue(rowid, propertyName);
		}
		
		/// <summary>
		/// Passes the drawing id and table names on unchanged; which tables are refreshed is up to
		/// AcquisitionManager.
		/// </summary>
		public bool UpdateExternalAcquisitionValues(int dwgId, StringCollection tblNames)
		{
			return AcquisitionManager.UpdateExternalAcquisitionValues(dwgId, tblNames);
		}
		
		/// <summary>
		/// The getter never returns null; it creates an empty list on first use. Assigning null
		/// does not store null. It empties the current list in place, so any caller holding that
		/// same list object also sees it cleared. Assigning a non-null list keeps that list object
		/// itself.
		/// </summary>
		public List<ProjectDataView> Views
		{
			get
			{
				if (m_dataviews == null)
					m_dataviews = new List<ProjectDataView>();
				return m_dataviews;
			}
			set	
			{
				if (value == null)
				{
					if (m_dataviews == null)
						m_dataviews = new List<ProjectDataView>();
					m_dataviews.Clear();
				}
				else
				{
					m_dataviews = value;
				}
			}
		}

		/// <summary>
		/// Clears the views first, so a project with no PROJECTDATAVIEWS element ends up with an
		/// empty list. If deserialization throws after the clear, the exception is swallowed and
		/// the list stays empty.
		/// </summary>
		private void LoadDataViews()
		{
			try
			{
				Views.Clear();
				
				XmlElement nDataView = DocumentElement.SelectSingleNode(PROJECTDATAVIEWS) as XmlElement;
				if (nDataView == null)
					return;

				// Replaces the list with a newly deserialized one instead of filling the old list.
				Views = PnPProjectUtils.XmlNodeToEnumerableObject<List<ProjectDataView>>(nDataView); 
			}
			catch (Exception )
			{
			}
		}

		/// <summary>
		/// Writes Views back as the PROJECTDATAVIEWS element. Exceptions are swallowed, leaving the
		/// XML as it was before the failing step.
		/// </summary>
		private void SaveDataViews()
		{
			try
			{
				XmlElement nView = PnPProjectUtils.EnumerableObjectToXmlElement(Views, PROJECTDATAVIEWS);

				XmlNode existing = DocumentElement.SelectSingleNode(PROJECTDATAVIEWS);

				if (existing != null)
				{
					// When the serializer returns null, the existing element is kept but RemoveAll
					// strips its children and attributes. When no element exists and nothing was
					// produced, the document is not changed.
					if (nView != null)
						existing.ParentNode.ReplaceChild(this.ImportNode(nView, true), existing);
					else
						existing.RemoveAll();
				}
				else
				{
					if (nView != null)
						DocumentElement.AppendChild(this.ImportNode(nView, true));
				}

			}
			catch (Exception)
			{
			}
		}

		#endregion

		/// <summary>
		/// Guards every database-backed member. It throws when no DataLinksManager is set; a
		/// MiscProject is exempt from this check.
		/// </summary>
		protected void CheckInitialized()
		{
			if (this.DataLinksManager == null && (this is MiscProject)== false )
				throw new System.Exception(LocalResources.IDS_ERR_PROJECT_NOT_INITALIZED);
		}


		/// <summary>
		/// Reports a missing project table as an incompatible project format instead of letting a
		/// later table lookup fail.
		/// </summary>
		protected void CheckProjectTable(PnPDatabase db, string tabname)
		{
			if (!db.Tables.Contains(tabname))
				throw new System.Exception(LocalResources.IDS_ERR_INCOMPATIBLE_PROJECT_FORMAT);
		}

	

		/// <summary>
		/// Creates a new tag registry (existing ones will be overwritten)
		/// </summary>
		/// <param name="tagregistry"></param>
		public void CreateTagRegistry(string tagregistry)
		{	
			// AcceptChanges runs right after the change, so the registry change is committed
			// before this method returns.
			CheckInitialized();
			DataLinksManager dlm =  this.DataLinksManager;
			dlm.CreateTagRegistry(tagregistry);
			dlm.AcceptChanges();
		}

		/// <summary>
		/// Enlists a table column to an existing tag registry
		/// </summary>
		/// <param name="tagregistry">The tag registry name</param>
		/// <param name="tabname">The table name</param>
		/// <param name="colname">The column name</param>
		public void EnlistColumnInTagRegistry(string tagregistry, string tabname, string colname)
		{
			CheckInitialized();
			DataLinksManager dlm = this.DataLinksManager;
			dlm.EnlistColumnInTagRegistry(tagregistry, tabname, colname);
			dlm.AcceptChanges();
		}

		
		/// <summary>
		/// Subscribes to tag-registry events of the current data links manager.
		/// TerminateTagRegistry removes the same handler; a freshly created delegate still matches,
		/// because delegate equality compares target and method.
		/// </summary>
		private void InitializeTagRegistry()
		{
			if (this.m_dataLinkManager != null)
				m_dataLinkManager.TagRegistryEventOccurred += new TagRegistryEventHandler(dataLinkManager_TagRegistryEventOccurred);
		}

		private void TerminateTagRegistry()
		{
			if (this.m_dataLinkManager != null)
				m_dataLinkManager.TagRegistryEventOccurred -= new TagRegistryEventHandler(dataLinkManager_TagRegistryEventOccurred);
		}


		/// <summary>
		/// Relays the data links manager's event to TagRegistryEventHandler with the original
		/// sender and arguments.
		/// </summary>
		private void dataLinkManager_TagRegistryEventOccurred(object sender, TagRegistryEventArgs e)
		{
			TagRegistryEventHandler(sender, e);
		}
		
		/// <summary>
		/// Each name in ProjectElements is searched with "//", so it may occur at any depth, not
		/// only under the root. The loop stops at the first missing name. Example: with {A, B}, if
		/// A is found and B is not, the result is false. An empty ProjectElements also yields
		/// false, because bSuccess starts false.
		/// </summary>
		public virtual bool HasAllProjectElements(XmlDocument doc)
		{
			bool bSuccess = false;
			
			foreach (string s in ProjectElements)
			{
				bSuccess = doc.DocumentElement.SelectSingleNode("//" + s) != null;
				if (!bSuccess)
					break;
			}
			
			return bSuccess;
	
		}


		/// <summary>
		/// Validates the file on disk at ProjectXmlFile, not this in-memory document; load errors
		/// propagate. An unsupported version throws instead of returning false. Otherwise the root
		/// must be named "Project" and contain every project element.
		/// </summary>
		public bool IsValidProjectFile()
		{
			string strXmlFile = this.ProjectXmlFile;
			bool bRet = false;

			XmlDocument doc = new XmlDocument();
			doc.Load(strXmlFile);

            // Check project version
            string version;
            XmlNode projVersionNode = doc.DocumentElement.SelectSingleNode("ProjectVersion");
            // A file with no ProjectVersion element is treated as VERSION_0 for the support check.
            if (projVersionNode == null) version = Migration.PnPProjectMigrationHelper.VERSION_0;
                        else version = projVersionNode.InnerText;

            if (!Migration.PnPProjectMigrationHelper.IsSupportedVersion(version))
                throw new System.Exception(LocalResources.IDS_ERR_UNSUPPORTED_PROJECT_VERSION);

			bRet = (doc.DocumentElement.Name == "Project");

			if (bRet)
			{
				bRet = HasAllProjectElements(doc);
			}

			return bRet;
		}
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void MigrateRulesToTriggers()
        {
            // Runs only for projects at VERSION_1; any other version returns without changes.
            if (Version != Migration.PnPProjectMigrationHelper.VERSION_1) return;
            foreach (PnPRule rule in this.Rules)
            {
                // The exact-type comparison accepts only rules whose runtime type is PnPClassRule
                // itself. Derived rule types, PnPPropertyAcquisitionRule included, are skipped.
                if (rule.GetType() == typeof(PnPClassRule) && rule.GetType() != typeof(PnPPropertyAcquisitionRule))
                {
                    this.RuleManager.AddSelfTrigger((PnPClassRule)rule);
                }
            }
        }

		///<summary>
		/// Reads a project variable
		/// </summary>
		/// <param name="strName">The variable name</param>
		/// <param name="strValue">[out] The value of the variable or empty string if not found</param>
		/// <returns>true if found or false if the name does not exist</returns>
		public bool GetProjectVariable(string strName, out string strValue)
		{
			CheckInitialized();
			PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
			CheckProjectTable(db, PROJECTVARIABLESTABLE);

			strValue = string.Empty;
			bool bFound = false;
			
			PnPTable cTab = db.Tables[PROJECTVARIABLESTABLE];
			foreach(PnPRow cRd in cTab.Select())
			{
				// A linear scan over every row; no index or filter expression is used.
				if (string.Compare(strName, cRd[PROJECTVARIABLESNAMECOLUMN].ToString(), true ) == 0)
				{
					bFound = true;
					strValue = cRd[PROJECTVARIABLESVALUECOLUMN].ToString();
					break;
				}
			}
			return bFound;
		}

		///<summary>
		/// Sets a project variable. If the variable does not exist it will be created.
		/// </summary>
		/// <param name="strName">The name of the variable</param>
		/// <param name="strValue">The value of the variable</param>
		/// <returns></returns>
		public bool SetProjectVariable(string strName, string strValue)
		{
			CheckInitialized();
			PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
			CheckProjectTable(db, PROJECTVARIABLESTABLE);
			
			bool bFound = false;
			
			PnPTable cTab = db.Tables[PROJECTVARIABLESTABLE];
			PnPRowIdArray rowids = new PnPRowIdArray();
			foreach(PnPRow cRd in cTab.Select())
			{
				if (string.Compare(strName, cRd[PROJECTVARIABLESNAMECOLUMN].ToString(), true ) == 0)
				{
					bFound = true;
					cRd[PROJECTVARIABLESVALUECOLUMN] = strValue;
					rowids.AddLast(cRd.RowId);
					break;
				}
			}
			
			if (!bFound)
			{
				PnPRow cRd = cTab.NewRow();
				// A new row keeps the name exactly as passed, so later lookups still match it
				// regardless of case.
				cRd[PROJECTVARIABLESNAMECOLUMN] = strName;
				cRd[PROJECTVARIABLESVALUECOLUMN] = strValue;
				cTab.Rows.Add(cRd);
				rowids.AddLast(cRd.RowId);
				bFound = true;
			}
			
			if (rowids.Count > 0)
			{
				db.AcceptChanges(rowids);
			}
			
			return bFound;
		}
		
		// Get the names of all the tables which lie in a classes hierarchy
		public StringCollection GetNamesInClassHierarchy(string strClassName)
		{
			StringCollection cNames = new StringCollection();
			
				if (string.IsNullOrEmpty(strClassName))
					return cNames;
					
				CheckInitialized();
				PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
				
				if (!db.Tables.Contains(strClassName))
					return cNames;
					
				PnPTable cTab = db.Tables[strClassName];
				while(cTab != null)
				{
					if (string.Compare( cTab.Name , "pnpbase", true) == 0)
						break;
					
					cNames.Add(cTab.Name);
					
					cTab = cTab.BaseTable;
			
				}
				
				return cNames;
			
		}

		/// <summary>
		/// Store a DrawingHintinfo in the dwg named dictionary
		/// </summary>
		/// <returns></returns>
		[Browsable(false),EditorBrowsable(EditorBrowsableState.Never)]
		public virtual bool WriteHintToDictionary( Transaction ta, Database db, string dwgguid, string filename, string sProjectPartType)
		{
			bool bSuccess = false;
			try
			{
                DBDictionary dBDictionary = (DBDictionary)ta.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
				DBDictionary pnpdict = null;
				if (!dBDictionary.Contains("Autodesk_PNP"))
				{
					pnpdict = new DBDictionary();
					dBDictionary.SetAt("Autodesk_PNP", pnpdict);
					// Each new dictionary must be registered with the transaction; otherwise the
					// transaction does not manage the new object.
					ta.AddNewlyCreatedDBObject(pnpdict, true);
					bSuccess = true;
				}
				else
				{
					// An existing "Autodesk_PNP" dictionary is reopened for write, because child
					// dictionaries may be added to it below.
					pnpdict = (DBDictionary)ta.GetObject(dBDictionary.GetAt("Autodesk_PNP"), OpenMode.ForWrite);
				}

                string[] dictNames = { "PNP_PROJECTMGR" ,"PNP_STYLES","PNP_TAGFORMAT"};
				// Only missing child dictionaries are created, so repeated calls on the same
				// drawing add nothing new.
				foreach (string dictname in dictNames)
				{
					if (!pnpdict.Contains(dictname))
					{
						DBDictionary dguiddict = new DBDictionary();
						pnpdict.SetAt(dictname, dguiddict);
						ta.AddNewlyCreatedDBObject(dguiddict, true);
						bSuccess = true;
					}
				}

				// Write DrawingHintInfo data.
			    PnPDrawingHintInfo hintInfo = new PnPDrawingHintInfo(ta, db);
                // The hint ties the drawing to its guid, path, part type and both project XML
                // files, and stamps it with the current DWG format version.
                hintInfo.FileGuid = dwgguid;
                hintInfo.FilePath = filename;
                hintInfo.ProjectXML = m_strProjectXML;
                hintInfo.PlantProjectXML = m_OwnerPlantProject.FileName;
                hintInfo.FileType = sProjectPartType;
                hintInfo.Version = PnPProjectUtils.DWG_VERSION_CURRENT;
                bSuccess = true;
               }
			catch (Autodesk.AutoCAD.Runtime.Exception ex)
			{
				// The guard applies only to the WriteMessage call: a message is written only when
				// a document is open. bSuccess is set to false in either case.
				if (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Count > 0)
				// Used to access current document
				Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(ex.ToString());
				bSuccess = false;
			}

			return bSuccess;
		}
		
		
		/// <summary>
		/// Drops the cache; the next Picklists access rebuilds the collection from the database.
		/// </summary>
		private void ReloadPicklists( )
		{
			m_picklists = null;

		}

        /// <summary>
        /// Built once and cached in m_picklists. The query inner-joins picklist values to
        /// picklists, so a picklist with no value rows does not appear. Rows are ordered by
        /// picklist id, which keeps each picklist's rows together, so the loop can create a
        /// picklist object whenever the id changes and add value items to it.
        /// </summary>
        public PnPPicklistCollection Picklists
		{
			get
			{
				if (m_picklists!= null)
					return m_picklists;

	
				m_picklists = new PnPPicklistCollection(this);
                
                CheckInitialized();
				PnPDatabase db = DataLinksManager.GetPnPDatabase();
				
				CheckProjectTable(db, PICKLISTTABLE);
				CheckProjectTable(db, PICKLISTVALUESTABLE);
				
				
				PnPTable tabPickList = db.Tables[PICKLISTTABLE];
				PnPTable tabPickListValues = db.Tables[PICKLISTVALUESTABLE];
				
				AppStringTableReader cStrings = m_OwnerPlantProject.GetStringTableReader();
				
				PnPTableQuerySpecification o1 = new PnPTableQuerySpecification(PICKLISTVALUESTABLE, null);
				
				
				

                PnPTableQuerySpecification o2 = new PnPTableQuerySpecification(PICKLISTTABLE, null);
				
				StringCollection cFc1 = new StringCollection();
				cFc1.Add(PICKLISTIDCOLUMN);
				
				StringCollection cFc2 = new StringCollection();
				cFc2.Add(PnPDatabase.PnPID);
				
				// Join condition: values.PICKLISTIDCOLUMN equals the picklist table's PnPID.
				PnPJoinQuerySpecification joinSpec = new PnPEqualJoinQuerySpecification(JoinType.Inner,cFc1, cFc2,o1,o2);
				
				StringCollection cSc = new StringCollection();
				cSc.Add(PICKLISTIDCOLUMN);
				cSc.Add(PICKLISTNAMECOLUMN);
				cSc.Add(PICKLISTTYPECOLUMN);
                cSc.Add(PICKLISTDISPLAYNAMECOLUMN);
				cSc.Add(PICKLISTVALUECOLUMN);
				cSc.Add(PICKLISTVALUEDESCRIPTIONCOLUMN);
				
				List<PnPSortItem> colSorting = new List<PnPSortItem>();
				colSorting.Add(new PnPSortItem( PICKLISTIDCOLUMN, ListSortDirection.Ascending));
                PnPQueryDefinition qd = new PnPQueryDefinition(cSc, joinSpec, null, colSorting);

                // The query runs against CacheDatabase, not the database obtained from
                // DataLinksManager above, which is used only for the table existence checks.
                PnPQuery rs1 = new PnPQuery(CacheDatabase, qd);
                PnPQueryResults res = rs1.Execute();

                PnPPicklist pl = null;
				while (res.Next())
				{
					PnPRow cRow = res.CurrentRow;
					
					int picklistid = -1;
					// Value rows with no picklist id are skipped.
					if (cRow.IsNull(PICKLISTIDCOLUMN))
						continue;
                    picklistid = (int)cRow[PICKLISTIDCOLUMN];
					{
						string strName = string.Empty, strType = string.Empty, strTemp = string.Empty;
						
						//if first time
						if (pl == null || pl.RowId != picklistid)
						{
							if (!cRow.IsNull(PICKLISTNAMECOLUMN))
								strName = (string)cRow[PICKLISTNAMECOLUMN];
							
							if (string.IsNullOrEmpty(strName))
								continue;

                            String DisplayName = string.Empty;
                            if (!cRow.IsNull(PICKLISTDISPLAYNAMECOLUMN))
                                DisplayName = (string)cRow[PICKLISTDISPLAYNAMECOLUMN];

							// A missing or empty type defaults to a regular picklist.
							strType = PicklistRegular;

							if (!cRow.IsNull(PICKLISTTYPECOLUMN))
								strType = (string)cRow[PICKLISTTYPECOLUMN];
							
							if (string.IsNullOrEmpty( strType))
                                strType = PicklistRegular;
							

							// A localized name from the string table overrides the display-name
							// column.
							if (cStrings.FindLocalizedString(AppStringTableReader.StringTableType.eNames , strName, ref strTemp))
                                DisplayName = string.Copy(strTemp);
							
						
							PnPPicklist cTmpP = null;

							if (strType == PicklistRegular)
							{
								cTmpP = new PnPPicklist(strName, DisplayName, strType);
							}
							else if (strType == PicklistSymbol)
							{
								cTmpP = new PnPSymbolPicklist(strName);

								//Need to set the switch object 
								try
								{
									PnPClassRule rule = (PnPClassRule) Rules[strName];
									PnPSwitch switchObj = rule.Operator as PnPSwitch;
								}
								catch{}

							}
							else
							{
								// Types other than regular and symbol are not loaded.
								continue;
							}
					
							cTmpP.RowId = picklistid;
							m_picklists.Add(cTmpP, true);
                            pl = cTmpP;
                        }

                        // From here on, name and type come from the current picklist object,
                        // whether it was just created or carried over from an earlier row.
                        strName = pl.Name;
                        strType = pl.Type;
	                    
						string strV = string.Empty;

						if (!cRow.IsNull(PICKLISTVALUECOLUMN))
							strV = (string)cRow[PICKLISTVALUECOLUMN];

						// A row with an empty value still creates its picklist but adds no item.
						if (!string.IsNullOrEmpty(strV))
						{
							string strD = string.Empty;
							
							if (!cRow.IsNull(PICKLISTVALUEDESCRIPTIONCOLUMN))
								strD = (string)cRow[PICKLISTVALUEDESCRIPTIONCOLUMN];
							
							
							
							// Localized entries override the stored description and then the
							// value. strTemp is reset before the value lookup.
							if (cStrings.FindLocalizedString(AppStringTableReader.StringTableType.eValueDescriptions, strName, strV, ref strTemp ))
								strD = strTemp;
								
							
								
							strTemp  = string.Empty;
							
							if (cStrings.FindLocalizedString(AppStringTableReader.StringTableType.eRegularPicklistValues, strName, strV, ref strTemp ))
								strV =  strTemp;
							
								
							PnPPicklistItem cPli = null;
							
							// Regular items store the description. Symbol items store the style
							// name taken from the rule's switch as the second argument, and get
							// their description through SetDescriptionLocal.
							if (strType == PicklistRegular)
							{	
								cPli = pl.Add(strV, strD, true);
								cPli.RowId = cRow.RowId;
							}
							else if (strType == PicklistSymbol)
							{
								//we need to find the style name from the switch object
	
								string strStyle = string.Empty;

								PnPSwitch s  = null;
								try
								{
									// The style is found by following the rule named after the
									// picklist: its switch operator, the case matching this value,
									// that case's assignment, and the assignment's literal. If any
									// cast fails or the rule is missing, the value is dropped. If
									// no case matches, the item is added with an empty style.
									s = (PnPSwitch) ((PnPClassRule)Rules[strName]).Operator;
									if (s != null)
									{
										PnPCase fC = s.FindCase(strV);
										if (fC != null)
										{
											PnPAssignment assign = (PnPAssignment) fC.Action;
											PnPLiteral lit = (PnPLiteral) assign.Source;
											strStyle = (string)lit.Value;	
										}
									}
								}
								catch{ continue;}
									

								cPli = pl.Add(strV, strStyle, true);
								cPli.RowId = cRow.RowId;

								//change the description
								cPli.SetDescriptionLocal(strD);
							}
							
						}
					}
				}

				res.Close();

				return m_picklists;
			}
		}


		
		/// <summary>
		/// Returns -1 when the name already exists; checking this loads Picklists if needed.
		/// Otherwise it adds a picklist row and records the display name in the string table.
		/// Exceptions are swallowed: a failure before the row is added returns -1, while a failure
		/// in the string-table step still returns the new row id.
		/// </summary>
		internal int AddPicklist(string strName, string strDisplayName, string strType)

		{
			int nRowId = -1;
			
			//First check if one exists
			if (Picklists.Contains(strName))
				return nRowId;
            
            try
            {
				CheckInitialized();
				PnPDatabase db = DataLinksManager.GetPnPDatabase();
            	CheckProjectTable(db, PICKLISTTABLE);
                
                PnPTable cPlTab = db.Tables[PICKLISTTABLE];
                PnPRow cRd = cPlTab.NewRow();
                
                cRd[PICKLISTNAMECOLUMN] =  strName;
                cRd[PICKLISTTYPECOLUMN] = strType;
                cRd[PICKLISTDISPLAYNAMECOLUMN] = strDisplayName;
                
                cPlTab.Rows.Add(cRd);
                
                nRowId = cRd.RowId;

                
                AppStringTableReader cStrings = m_OwnerPlantProject.GetStringTableReader();
               
                //Set the display name
                cStrings.SetLocalizedString(AppStringTableReader.StringTableType.eNames , strName, null , strDisplayName);
				
            }
            catch (System.Exception )
            {
            }
            
			return nRowId;
		}

		/// <summary>
		/// Deletes the picklist row and every value row that references its id. It returns false
		/// for an unknown name, a missing row, or any exception.
		/// </summary>
		internal bool RemovePickList(string picklistname)

		{
			try
			{
				PnPPicklistCollection cPlist = this.Picklists;
				if (!cPlist.Contains(picklistname))
					return false;
				CheckInitialized();
				PnPDatabase db = DataLinksManager.GetPnPDatabase();
				
            	CheckProjectTable(db, PICKLISTTABLE);
            	CheckProjectTable(db, PICKLISTVALUESTABLE);
                
                PnPTable tabP = db.Tables[PICKLISTTABLE];
                PnPTable tabPV = db.Tables[PICKLISTVALUESTABLE];

                PnPPicklist pl = cPlist[picklistname];
                
                PnPRow cR = tabP.Rows.Find(pl.RowId);
                if (cR == null)
                	return false;
                
            

				cR.Delete();

				// The filter is built by concatenation; for picklist row id 12 it reads
				// PICKLISTIDCOLUMN + "=12".
				PnPRow[] picklistvalues = tabPV.Select(PICKLISTIDCOLUMN + "=" + pl.RowId);

                foreach (PnPRow cpr in picklistvalues)
                {
					cpr.Delete();
                }
			}
			
			catch(System.Exception )
			{
				return false;
			}
			
			return true;
		}


		/// <summary>
		/// Adds a new value to an existing project picklist
		/// </summary>
		/// <param name="picklistname">The name (internal name) of the picklist</param>
		/// <param name="val">The value to add</param>
		/// <param name="desc">A description for the value</param>
		/// <returns>The Rowid or -1</returns>
		internal int AddPickListValue(string picklistname, string val, string desc)

		{
			int nRowId = -1;
			
            try
            {
            	PnPPicklistCollection cPlist = this.Picklists;
                if (!cPlist.Contains(picklistname))
                	return nRowId;
                
                PnPPicklist cPl  = cPlist[picklistname];

                PnPDatabase db = DataLinksManager.GetPnPDatabase();
            	CheckProjectTable(db, PICKLISTVALUESTABLE);
            	
                PnPTable tabPV = db.Tables[PICKLISTVALUESTABLE];

                PnPRow cRd = tabPV.NewRow();

                cRd[PICKLISTVALUEDESCRIPTIONCOLUMN] = desc;
                cRd[PICKLISTVALUECOLUMN] = val;
                cRd[PICKLISTIDCOLUMN] = cPl.RowId;
                tabPV.Rows.Add(cRd);

				nRowId = cRd.RowId;
                
                
                AppStringTableReader cStrings = m_OwnerPlantProject.GetStringTableReader();
                
               	//Set the value description
                cStrings.SetLocalizedString(AppStringTableReader.StringTableType.eRegularPicklistValues, picklistname, val, val);
                cStrings.SetLocalizedString(AppStringTableReader.StringTableType.eValueDescriptions, picklistname, val, desc);

            }
            catch (System.Exception)
            {
            }
            return nRowId;
		}

		/// <summary>
		/// Removes a picklist value
		/// </summary>
		/// <param name="nRowId">The rowid of the picklist value row to remove.</param>
		/// <returns>true if success</returns>
		internal bool RemovePickListValue(int nRowId)

		{
			if (nRowId < 0)
				return false;
				
            try
            {
                PnPDatabase db = DataLinksManager.GetPnPDatabase();
            	CheckProjectTable(db, PICKLISTVALUESTABLE);
                PnPTable tabPV = db.Tables[PICKLISTVALUESTABLE];
                PnPRow cRow = tabPV.Rows.Find(nRowId);
				
                if (cRow != null)
                {
                    cRow.Delete();
                    return true;
                }
            }
            catch(System.Exception)
            {
            }
            
			return false;
		}
		
		/// <summary>
		/// Creates a symbol picklist named after the class and column. Only when creation succeeds
		/// does it replace any rule of that name with a class rule switching on the column. When
		/// defaultStyle is given, the switch's default case assigns it to the GraphicalStyle
		/// property of Styles; otherwise there is no default. The Picklists getter later reads item
		/// styles from this switch's cases.
		/// </summary>
		internal int AddSymbolSelectPicklist(string classname, string colname, string defaultStyle)
		{
			string picklistname = PnPSymbolPicklistHelper.GetPicklistName(classname, colname);
			int rowid = this.AddPicklist(picklistname, string.Empty, PicklistSymbol);
			if (rowid > -1)
			{
				if (Rules.Contains(picklistname))
					Rules.Remove(picklistname);
					
					 
				PnPClassRule pnpRule = new PnPClassRule(picklistname, classname);
				
				PnPOperator defaultOp = null;
				if (!string.IsNullOrEmpty(defaultStyle))
				{
					defaultOp = new PnPAssignment(
	                                          new PnPObjectProperty( PnPObjectProperty.Styles, PnPObjectProperty.GraphicalStyle)
	                                          ,new PnPLiteral(defaultStyle));
				}
	                                          
				PnPSwitch pnpOperator = new PnPSwitch(new PnPTableColumn(colname),defaultOp) ;

				//input --> output
				//input = colname
				//output = styleid
				pnpRule.Operator = pnpOperator;
                Rules.Add(pnpRule);
                // The rule is added to Rules first and then registered as its own trigger with
                // RuleManager.
                this.RuleManager.AddSelfTrigger(pnpRule);


			}
			return rowid;

		}
        

    }
}
