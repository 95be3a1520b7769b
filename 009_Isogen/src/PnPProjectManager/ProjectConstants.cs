using System;

namespace Autodesk.ProcessPower.ProjectManager
{
	/// <summary>
	/// Project "filter" options for total acquisition compression.
	/// </summary>
	public enum ValidationState
	{
		/// <summary>
		/// Performs simple validation, user may cancel operation
		/// </summary>
		eArchiveProject = 1,
		/// <summary>
		/// Performs validations ahead of report processing.  User may not cancel operation.
		/// </summary>
		eReport = 2,
        /// <summary>
		/// Performs validation ahead of ASCII refresh process.  On fault drawing header is
        /// not update to current.
		/// </summary>
		eRefreshProject = 4,
		/// <summary>
		/// Performs validation ahead of project load
		/// </summary>
		eLoadProject = 8,
		/// <summary>
		/// Perform validation before plot or publish
		/// </summary>
		ePlotPublish = 16,
	};

	/// <summary>
	/// Project dictionary acquisition compression outcomes, loaded into the project audit.
	/// </summary>
    [Flags]
    public enum AcquisitionStatus : int
    {
        /// <summary>
        /// Zero means no flag below is set. Members are bits and combine, e.g. Overidden |
        /// MultipleSource is 0x0A.
        /// </summary>
        NotAcquisitionProperty = 0,
        Acquiring = 0x0000001,
        Overidden = 0x0000002,
        NoSource = 0x0000004,
        MultipleSource = 0x0000008,
        NotOverridable = 0x0000010,
        /// <summary>
        /// The combined mask is 0x0C. Test it with (status &amp; NoOrMultipleSource) != 0 to catch
        /// either source fault, because HasFlag would require both bits.
        /// </summary>
        NoOrMultipleSource = (AcquisitionStatus.NoSource | AcquisitionStatus.MultipleSource)
    };

    /// <summary>
    /// Possible status resulting from a drawing audit, points to a known issue loaded
    /// into the project audit.
    /// </summary>
    public enum DrawingAuditStatus : int
    {
        eDrawingIsValid,
        eDrawingNotFound,
        eDrawingNotConsistent
    };

	/// <summary>
	/// Status of project compression
	/// </summary>
	public enum PnPAuditState
	{
        /// <summary>
        /// Because None is -1, the following members count on from it: Processing 0, FixedErrors 1,
        /// NoErrors 2, Failed 3.
        /// </summary>
        None = -1,
		/// <summary>
		/// The Audit Object is currently processing
		/// </summary>
		Processing,
		/// <summary>
		/// The Audit finished with some errors fixed
		/// </summary>
		FixedErrors,
		/// <summary>
		/// The Audit finished without errors
		/// </summary>
		NoErrors,
		/// <summary>
		/// The Audit finished with errors, not fixed
		/// </summary>
		Failed
	};

    /// <summary>
    /// Possible errors when editors and dialogs launch into project work space.
    /// </summary>
    /// <remarks>
    /// Files will resolved between the project workspace and the legacy one.
	/// </remarks>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public enum DwgProject
    {
        eOk,
        eNoDocument,
        eNoProject,
        eFailedToLoadProject,
        eDwgNotSaved,
        eDwgNotInProject,
        eDwgInOtherProject,
        eDwgGUIDMatch,
        eDwgPathMatch,
        eDwgNoMatch,
        eOk_PnID,
        eOK_Piping,
        eOk_Ortho,
        eOk_Iso,
        eOk_Structural,
        eOk_Misc
    };

	[Flags]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	[System.ComponentModel.Browsable(false)]
	public enum ShareType
	{
		Disk,
		Printer,
		Device,
		IPC,
		/// <summary>
		/// unchecked is required because 0x80000000 exceeds int.MaxValue. The value becomes
		/// int.MinValue, the sign bit.
		/// </summary>
		Special=unchecked((int)0x80000000)
	};

    /// <summary>
    /// Scope to acquire spreadsheet data.
    /// </summary>
	public enum ProjectDataViewScope
	{
        /// <summary>
        /// Drawing scoped spreadsheet.
        /// </summary>
		Drawing,
        /// <summary>
        /// Project scoped spreadsheet.
        /// </summary>
		Project
	};

    public enum PnPAuditObjectType
    {
        /// <summary>
        /// Starts at 1, so an unassigned field's default 0 matches no member. The rest follow as 2
        /// to 6.
        /// </summary>
        eDrawing = 1,
        eTagRegistry,
        eAcquisition,
        eProjectDrawing,
        eTag,
        eCustom,
    }

    /// <summary>
    /// Types of components possibly grouped into projects.
    /// </summary>
    public enum PnPProjectItemType
    {
        Folder = 0,
        DwgFile = 1,
        MiscFile = 2,
    };

    public enum ReportErrorState
    {
        /// <summary>
        /// Starts at 1, so the values run from eSizeMismatch 1 to eAllEntities 15, and 0 names no
        /// error.
        /// </summary>
        eSizeMismatch = 1,
        eApparentConnection,
        eFlowDirectionConflict,
        eOrphanedAnnotation,
        eSpecMismatch,
        eUnresolvedOffPageArrow,
        eNonTerminatingLine,
        eFlippedReducer,
        eNonReducingReducer,
        eCircle,
		ePolyline, 
        eBlock,    
        eAnnotation, 
        eLine,
        eAllEntities,
    };

	/// <summary>
	/// Zero is not a member. eUnknown is -1 and eFileOpen is 1, so eFileClose is 2 and
	/// eNoAutoPrompt is 3.
	/// </summary>
	public enum WorkHistoryPromptType
	{
        /// <summary>
        /// The final action is unknown
        /// </summary>
		eUnknown = -1,
        /// <summary>
        /// File opened and work history acquired or modified.
        /// </summary>
		eFileOpen = 1,
        /// <summary>
        /// File closed and work history acquired or modified.
        /// </summary>
		eFileClose,
        /// <summary>
        /// Stealth file open or close.
        /// </summary>
		eNoAutoPrompt,
	}

    /// <summary>
    /// Types of Tables which eConstruct supports
    /// </summary>
    public enum ClassType
    {
		eLine,
		eAsset,
		eClassification, 
		eHandValve,
        eActuator,
    };

    
    /// <summary>
    /// The Engineering Standard of the current project
    /// </summary>
    public enum ProjectStandardType
    {
        /// <summary>
        /// The explicit numbers keep each standard at 1 to 6 even if members are reordered, and
        /// zero names no standard.
        /// </summary>
        eUnknown = -1,
        ePIP_Imperial = 1,
        eISA_Imperial = 2,
        eISO_Metric   = 3,
        eDIN_Metric   = 4,
        ePIP_Metric   = 5,
        eJIS_Metric   = 6,
    }

    /// <summary>
    /// The unit of the current project
    /// </summary>
    public enum ProjectUnitsType
    {
        eUnknown,
        eImperial,
        eMetric,
        eMixedMetric
    };

    public enum PnPTargetObject
    {
        Related = 0,
        Self,
        Rule,
        Nothing
    };

    /// <summary>
    /// The trigger event to invoke a rule
    /// </summary>
    public enum PnPTriggerAction
    {
        Update,
        New,
        Delete
    }

    /// <summary>
    /// Type of event raised when accessing a dynamic property
    /// </summary>
    public enum PnPObjectPropertyEventType
    {
        /// <summary>
        /// Numbered from 1, so a default 0 is no event type.
        /// </summary>
        GetValue = 1,
        SetValue = 2,
        Validate = 3,
    }

    public enum CategoryType
    {
        eProject,
        eDrawing,
        ePickList,
    };

    public enum CompressAuditError
    {
        eOk,
        eCannotOpenInExclusiveMode,
        eCompressionFailed
    };

    public enum VariableOperationStatus
    {
        Success,
        Failed,
        FailedUnassigned,
        FailedUnresolvable,
        FailedReadOnly,
        FailedNoSource
    };

}
