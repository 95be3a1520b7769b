using System;
using System.Collections.Specialized;
using System.Xml;
using System.Windows.Forms;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// Convert syntax for a "Key1IsOwner" relationship to data cache
        /// </summary>
        public static string DataCacheRelationshipID = "DataCacheFile";
        /// <summary>
        /// Relationship Type URI for data cache
        /// </summary>
        public static string DataCacheRelationshipType = "http://schemas.vendor.example/opc/2006/Project/DataCache";
        /// <summary>
        /// Tag Registry Name SQL Name
        /// </summary>
        private static string TAGREGISTRIES = "PnPTagRegistries";
        /// <summary>
        /// Tag Enlisted Column SQL Name
        /// </summary>
        private static string TAGENLISTEDCOLUMNS = "PnPTagEnlistedColumns";
        /// <summary>
        /// Project SQL Name
        /// </summary>
        internal static string PROJECTTABLE = "PnPProject";
        /// <summary>
        /// Project Name Column SQL Name
        /// </summary>
        private static string PROJECTNAMECOLUMN = "Project_Name";
        /// <summary>
        /// Project Description Column SQL Name
        /// </summary>
        private static string PROJECTDESCRIPTIONCOLUMN = "Project_Description";
        /// <summary>
        /// Project Number Column SQL Name
        /// </summary>
        private static string PROJECTNUMBERCOLUMN = "Project_Number";
        /// <summary>
        /// Version SQL Name
        /// </summary>
        private static string PROJECTVERSIONCOLUMN = "Version";
        /// <summary>
        /// Project Standard SQL Name
        /// </summary>
        protected static string PROJECTSTANDARDCOLUMN = "Project_Standard";
        /// <summary>
        /// Project Data Views SQL Name
        /// </summary>
        private static string PROJECTDATAVIEWS = "ProjectDataViews";
        /// <summary>
        /// Project Triggers SQL Name
        /// </summary>
        private static string PROJECTTRIGGERS = "ProjectTriggers";
        /// <summary>
        /// Project Rules SQL Name
        /// </summary>
        private static string PROJECTRULES = "ProjectRules";
        /// <summary>
        /// Project Category Table SQL Name
        /// </summary>
        private static string PROJECTCATEGORIESTABLE = "PnPProjectCategories";
        /// <summary>
        /// Drawing Category Table SQL Name
        /// </summary>
        private static string DRAWINGCATEGORIESTABLE = "PnPDrawingCategories";
        /// <summary>
        /// Drawing Table SQL Name
        /// </summary>
        internal static string DRAWINGSTABLE = "PnPDrawings";
        /// <summary>
        /// Connectors Table SQL Name
        /// </summary>
        internal static string CONNECTORSTABLE = "Connectors";
        /// <summary>
        /// DWG Title Column SQL Name
        /// </summary>
        private static string XMLDWGTITLE = "DWG_Title";
        /// <summary>
        /// Tile Column SQL Name
        /// </summary>
        internal static string TITLECOLUMN = "Title";
        /// <summary>
        /// Path Column SQL Name
        /// </summary>
        internal static string PATHCOLUMN = "Path";
        /// <summary>
        /// DWG Name Column SQL Name
        /// </summary>
        internal static string DWGNAMECOLUMN = "Dwg Name";
        /// <summary>
        /// Acq Props Column SQL Name
        /// </summary>
        internal static string ACQUISITIONCOLUMN = "AcquisitionProperties";
        /// <summary>
        /// Category Name Column SQL Name
        /// </summary>
        private static string CATEGORYNAME = "CategoryName";
        /// <summary>
        /// Displayname Column SQL Name
        /// </summary>
        private static string DISPLAYNAME = "DisplayName";
        /// <summary>
        /// Default Category Name
        /// </summary>
        protected static string GENERALCATEGORY = "General";
        /// <summary>
        /// Project Variables Table SQL Name
        /// </summary>
        private static string PROJECTVARIABLESTABLE = "PnPProjectVariables";
        /// <summary>
        /// Name Column SQL Name
        /// </summary>
        private static string PROJECTVARIABLESNAMECOLUMN = "Name";
        /// <summary>
        /// Variable Value Column SQL Name
        /// </summary>
        private static string PROJECTVARIABLESVALUECOLUMN = "Value";
        /// <summary>
        /// Annotation Format Table SQL Name
        /// </summary>
        private static string ANNOTATIONFORMATSTABLE = "PnPAnnotationFormat";
        /// <summary>
        /// Tag Format Table SQL Name
        /// </summary>
        private static string TAGFORMATSTABLE = "PnPTagFormat";
        /// <summary>
        /// Name Column SQL Name
        /// </summary>
        private static string TAGFORMATSNAMECOLUMN = "Name";
        /// <summary>
        /// Value Column SQL Name
        /// </summary>
        private static string TAGFORMATSVALUECOLUMN = "Value";
        /// <summary>
        /// Class Name Column SQL Name
        /// </summary>
        private static string TAGFORMATSCLASSNAMECOLUMN = "ClassName";
        /// <summary>
        /// Register location for FixedProfile value
        /// </summary>
        protected static string sRegUserFixedProfile = @"HKEY_CURRENT_USER\" + Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker.ProductKey + @"\FixedProfile\General";

        /// <summary>
        /// Maximum Length of a Layer Category Name
        /// </summary>
        public static int MaxCategoryNameLength = 255;

        private static StringCollection s_legacyAcadObjectRESNames = new StringCollection() {
                "allEntities",
                "annotation",
                "block",
                "circle",
                "line",
                "polyline"};

        private static StringCollection s_legacyPnPObjectRESNames = new StringCollection() {
            "apparentConnection",
            "flowDirectionConflict",
            "nonTerminatingLine",
            "orphanedAnnotation",
            "sizeMismatch",
            "specMismatch",
            "unresolvedOffPageArrow",
            "flippedReducer",
            "nonReducingReducer"
        };

        /// <summary>
        /// Elements of a Project Manager xml file
        /// This needs to change for an update
        /// </summary>
        private static string[] ProjectElements = new string[3]
        {
            "ProjectName[normalize-space(.) != \"\"]",
			"ProjectFiles",
			"ProjectFiles/DataCacheFile"
			}
            
        ;
        /// <summary>
        /// Picklist Table Name
        /// </summary>
        internal static string PICKLISTTABLE = "PnPPicklists";
        /// <summary>
        /// Picklist Name Column Name
        /// </summary>
        internal static string PICKLISTNAMECOLUMN = "PicklistName";
        /// <summary>
        /// Displayname Column
        /// </summary>
        internal static string PICKLISTDISPLAYNAMECOLUMN = "DisplayName";
        /// <summary>
        /// Picklist Type Column Name
        /// </summary>
        internal static string PICKLISTTYPECOLUMN = "PicklistType";

        /// <summary>
        /// Picklist Values Table Name
        /// </summary>
        internal static string PICKLISTVALUESTABLE = "PnPPicklistValues";
        /// <summary>
        /// Picklist Foreign Key
        /// </summary>
        internal static string PICKLISTIDCOLUMN = "PicklistId";
        /// <summary>
        /// Picklist Value Column
        /// </summary>
        internal static string PICKLISTVALUECOLUMN = "PicklistValue";
        /// <summary>
        /// Picklist Description Column
        /// </summary>
        internal static string PICKLISTVALUEDESCRIPTIONCOLUMN = "PicklistValueDescription";


        /// <summary>
        /// Regular Picklist Type
        /// </summary>
        public static string PicklistRegular = "Regular";
        /// <summary>
        /// Symbol Picklist Type
        /// </summary>
        public static string PicklistSymbol = "SymbolSelect";
        /// <summary>
        /// EndConnection  Picklist Type
        /// </summary>
        public static string PicklistEndConnection = "EndConnections";

        /// <summary>
        /// Audit Errors
        /// </summary>
        public enum CompressAuditError
        {
            /// <summary>
            /// Sucessfully audited
            /// </summary>
            eOk,
            /// <summary>
            /// Cannot audit because in exclusive mode
            /// </summary>
            eCannotOpenInExclusiveMode,
            /// <summary>
            /// Compression Failed (Used directly)
            /// </summary>
            eCompressionFailed,
            /// <summary>
            /// Cannot Audit because there are unsaved changes
            /// </summary>
            eOutstandingChanges,
            /// <summary>
            /// Audit Failed
            /// </summary>
            eAuditFailed
        }
    }
}
