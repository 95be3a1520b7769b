/*
 * Carries an ErrorStatus code for parts-repository failures and turns it into a localized message
 * on demand. The code is set at construction, or GeneralError by default, and may be changed later
 * through ErrorCode. Message reads the current code each time it is asked, so a changed code
 * changes the text. No message string is handed to the base Exception, so the text comes only from
 * the Message override.
 */
using System;
using System.Resources; 

namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>
    /// An exception thrown by PartsRepository object methods
    /// </summary>
    public class PartRepositoryException : Exception
    {
        #region private member variables
        /// <summary>
        /// Sole record of what went wrong; both ErrorCode and Message are derived from this field
        /// alone.
        /// </summary>
        private ErrorStatus m_stat;
        #endregion

        #region constructor(s)
        /// <summary>
        /// Default Constructor
        /// </summary>
        public PartRepositoryException()
        {
            // A parameterless throw therefore reports the general error text rather than the
            // no-error fallback used for unmapped codes.
            m_stat = ErrorStatus.GeneralError;
        }
        /// <summary>
        /// Constructor that accepts ErrorStatus parameter
        /// </summary>
        /// <param name="stat">The code corresponding to the error state</param>
        public PartRepositoryException(ErrorStatus stat)
        {
            // No inner exception or custom text is kept, so the code alone decides what Message
            // returns.
            m_stat = stat;
        }
        #endregion

        #region public properties

        /// <summary>
        /// Gets/Sets the ErrorStatus code
        /// </summary>
        public ErrorStatus ErrorCode
        {
            get { return m_stat; }
            // Changing the code after construction changes what Message returns on its next read.
            set { m_stat = value; }
        }
        /// <summary>
        /// Gets a string representation of the ErrorStatus code
        /// </summary>
        public override string Message
        {
            get
            {
                // Fallback for any code not listed in the switch below, so an unmapped ErrorStatus
                // value yields the no-error text instead of an empty message or an exception.
                string resmsg = LocalResources.IDS_ErrorStatus_NoError;

                // Each listed code maps one to one onto the resource string with the same suffix.
                // For example, PropertyLengthGtr255, thrown when a new column's length exceeds the
                // database's maximum string length, selects IDS_ErrorStatus_PropertyLengthGtr255.
                // A newly added ErrorStatus value needs its own case here, or it falls back to the
                // default text.
                switch (m_stat)
                {
                    case ErrorStatus.CannotModifyImmutablePart:
                        resmsg = LocalResources.IDS_ErrorStatus_CannotModifyImmutablePart;
                        break;
                    case ErrorStatus.DatabaseNotPartRepository:
                        resmsg = LocalResources.IDS_ErrorStatus_DatabaseNotPartRepository;
                        break;
                    case ErrorStatus.FailedToRemoveProperty:
                        resmsg = LocalResources.IDS_ErrorStatus_FailedToRemoveProperty;
                        break;
                    case ErrorStatus.GeneralError:
                        resmsg = LocalResources.IDS_ErrorStatus_GeneralError;
                        break;
                    case ErrorStatus.HeaderLessThanBranch:
                        resmsg = LocalResources.IDS_ErrorStatus_HeaderLessThanBranch;
                        break;
                    case ErrorStatus.InvalidDatabaseTemplate:
                        resmsg = LocalResources.IDS_ErrorStatus_InvalidDatabaseTemplate;
                        break;
                    case ErrorStatus.InvalidNominalDiameterMapFile:
                        resmsg = LocalResources.IDS_ErrorStatus_InvalidNominalDiameterMapFile;
                        break;
                    case ErrorStatus.InvalidPartPropertyIndex:
                        resmsg = LocalResources.IDS_ErrorStatus_InvalidPartPropertyIndex;
                        break;
                    case ErrorStatus.InvalidPartPropertyName:
                        resmsg = LocalResources.IDS_ErrorStatus_InvalidPartPropertyName;
                        break;
                    case ErrorStatus.InvalidPortPropertyIndex:
                        resmsg = LocalResources.IDS_ErrorStatus_InvalidPortPropertyIndex;
                        break;
                    case ErrorStatus.InvalidPortPropertyName:
                        resmsg = LocalResources.IDS_ErrorStatus_InvalidPortPropertyName;
                        break;
                    case ErrorStatus.InvalidWallThicknessEntryPropertyName:
                        resmsg = LocalResources.IDS_ErrorStatus_InvalidWallThicknessEntryPropertyName;
                        break;
                    case ErrorStatus.MissingRepositoryDescriptor:
                        resmsg = LocalResources.IDS_ErrorStatus_MissingRepositoryDescriptor;
                        break;
                    case ErrorStatus.MustBeValveActuator:
                        resmsg = LocalResources.IDS_ErrorStatus_MustBeValveActuator;
                        break;
                    case ErrorStatus.MustBeValveBody:
                        resmsg = LocalResources.IDS_ErrorStatus_MustBeValveBody;
                        break;
                    case ErrorStatus.NoWallThicknessDefined:
                        resmsg = LocalResources.IDS_ErrorStatus_NoWallThicknessDefined;
                        break;
                    case ErrorStatus.NoWallThicknessTable:
                        resmsg = LocalResources.IDS_ErrorStatus_NoWallThicknessTable;
                        break;
                    case ErrorStatus.PartTypeNotExists:
                        resmsg = LocalResources.IDS_ErrorStatus_PartTypeNotExists;
                        break;
                    case ErrorStatus.PortAlreadyExist:
                        resmsg = LocalResources.IDS_ErrorStatus_PortAlreadyExist;
                        break;
                    case ErrorStatus.PropertyAlreadyDefined:
                        resmsg = LocalResources.IDS_ErrorStatus_PropertyAlreadyDefined;
                        break;
                    // Raised when a new property name already exists as a column in the part table
                    // or in any of its derived tables, searched recursively.
                    case ErrorStatus.PropertyAlreadyDefinedInDerivedClass:
                        resmsg = LocalResources.IDS_ErrorStatus_PropertyAlreadyDefinedInDerivedClass;
                        break;
                    // Raised when the name passed for removal is not among the part table's
                    // columns, including inherited ones.
                    case ErrorStatus.PropertyDoesNotExist:
                        resmsg = LocalResources.IDS_ErrorStatus_PropertyDoesNotExist;
                        break;
                    case ErrorStatus.PropertyLengthGtr255:
                        resmsg = LocalResources.IDS_ErrorStatus_PropertyLengthGtr255;
                        break;
                    case ErrorStatus.ReadOnlySpecification:
                        resmsg = LocalResources.IDS_ErrorStatus_ReadOnlySpecification;
                        break;
                    case ErrorStatus.RepositoryDoesNotExist:
                        resmsg = LocalResources.IDS_ErrorStatus_RepositoryDoesNotExist;
                        break;
                    case ErrorStatus.TypesMismatch:
                        resmsg = LocalResources.IDS_ErrorStatus_TypesMismatch;
                        break;
                    case ErrorStatus.WrongRepositoryType:
                        resmsg = LocalResources.IDS_ErrorStatus_WrongRepositoryType;
                        break;
                    case ErrorStatus.PartNotExist:
                        resmsg = LocalResources.IDS_ErrorStatus_PartNotExist;
                        break;
                }

                return resmsg;
            }
        }

        #endregion
    }
}
