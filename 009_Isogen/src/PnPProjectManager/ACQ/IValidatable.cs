using System;

namespace Autodesk.ProcessPower.ProjectManager.Acquisition
{
    /// <summary>
    /// Validation options to be used when visiting every object in a project, options like
    /// <see cref="ValidationOptions.Writable">Writable</see> are to be checked by each object.
    /// </summary>
    [Flags]
    public enum ValidationOptions
    {
        /// <summary>
        /// Zero means no checks beyond the defaults. HasFlag(Default) is always true, because every
        /// value contains zero.
        /// </summary>
        Default = 0,
        /// <summary>
        /// Options are single bits that combine with bitwise OR, so any new option needs its own
        /// distinct power of two.
        /// </summary>
        Writable = 1,
    }

    /// <summary>
    /// Inteface for objects that can be validated using some options
    /// </summary>
    public interface IValidatable
    {
        /// <summary>
        /// Validates some properties or conditions of te current object depending on the specified
        /// <paramref name="options"/>
        /// </summary>
        /// <param name="options">Options to use for the validation, see <see cref="ValidationOptions"/></param>
        bool Validate(ValidationOptions options);
    }

    /// <summary>
    /// This interface enables validating a project item with the context with the current project
    /// </summary>
    public interface IProjectValidatable
    {
        /// <summary>
        /// Validate the state with respect to the specified <paramref name="context"/>
        /// </summary>
        /// <param name="context">Context to use for the validation, typically the instance of <see cref="Project"/> where
        /// the item is contained</param>
        /// <param name="options">Options to use for the validation, see <see cref="ValidationOptions"/></param>
        /// <returns>The validation result, which can be null which means that no validation was tested
        /// for this instance</returns>
        bool? Validate(Project context, ValidationOptions options);
    }
}
