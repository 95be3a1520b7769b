using System;
using Autodesk.ProcessPower.DataObjects.DataTypes;

namespace Autodesk.ProcessPower.DataObjects
{
/// <summary>
/// A class encapsulating the data for a change in a relationship.
/// </summary>
public class PnPRelationshipChangeEventArgs
    {
    private PnPRelationship m_rel;
    private int m_relid;
    private string m_rtname;
    private PnPRelationshipAction m_action;

    /// <summary>
    /// Constructor for a PnPRelationshipChangeEventArgs object.
    /// </summary>
    /// <param name="action">One of the PnPRelationshipAction enum values.</param>
    /// <param name="row">The affected relationship.</param>
    /// <param name="rtname">The name of the relationship type.</param>
    /// <param name="relid">The ID of the affected relationship.</param>
    public PnPRelationshipChangeEventArgs(PnPRelationshipAction action, PnPRelationship row, string rtname, int relid)
        {
        m_action = action;
        m_rel = row;
        m_relid = relid;
        m_rtname = rtname;
        }


    /// <summary>
    /// Returns the action taken on the relationship row.
    /// </summary>
    public PnPRelationshipAction Action
        { get { return m_action; } }

    /// <summary>
    /// Returns a PnPRelationship object for the affected relationship.
    /// </summary>
    public PnPRelationship Relationship
        { get { return m_rel; } }

    /// <summary>
    /// Returns the ID of the affected relationship.
    /// </summary>
    public int RelId
        { get { return m_relid; } }

    /// <summary>
    /// Returns a string with the name of the relationship type of the affected relationship.
    /// </summary>
    public string RelationshipTypeName
        { get { return m_rtname; } }
    }

/// <summary>
/// A class encapsulating the data for a new relationship.
/// </summary>
public class PnPNewRelationshipEventArgs
    {
    private PnPRelationship m_rel;

    /// <summary>
    /// Constructor for a PnPNewRelationshipEventArgs object.
    /// </summary>
    /// <param name="rel">The relationship associated with the event.</param>
    public PnPNewRelationshipEventArgs(PnPRelationship rel)
        { m_rel = rel; }

    /// <summary>
    /// Returns a PnPRelationship object for the affected relationship.
    /// </summary>
    public PnPRelationship Relationship
        { get { return m_rel; } }

    }
}
