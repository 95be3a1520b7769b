/*
 * Rules are kept in a named collection that is written to and read from XML, and each rule holds a
 * tree of operators that is evaluated against an execution context. A class rule checks its table
 * and operator tree on its first run, then executes the tree. A switch picks a case action by the
 * value of its switch operand, an assignment evaluates a source and writes it to a variable, and
 * variable operators read their value. Variable reads, writes and checks, and table checks, all go
 * through the abstract PnPExecuteContext. Clone copies each tree node by node, so a copied rule
 * can be edited without changing the original.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Autodesk.ProcessPower.DataObjects;
using System.IO;
using System.Xml.Schema;

namespace Autodesk.ProcessPower.ProjectManager
{
#region PnPRulesCollection

  [Serializable]
  public class PnPRulesCollection : PnPGenericNamedCollection<PnPRule>
  {
    /// <summary>
    /// Extra rule types the XmlSerializer must know besides those declared with XmlInclude. The
    /// list is static, so one registration serves every collection in the process.
    /// </summary>
    static private List<Type> s_extraRuleType = new List<Type>();

    static PnPRulesCollection()
    {
    }

    public PnPRulesCollection() : base() { }

    // can be called pre-emptive by projects to add custom rules
    // along with default rules
    internal static void EnlistRuleForSerialization(Type ruletype)
    {
      if (s_extraRuleType == null) 
      { 
        s_extraRuleType = new List<Type>();
      }

      // A type that is enlisted twice is kept once, so repeated registration leaves the
      // serializer's type list unchanged.
      if (!s_extraRuleType.Contains(ruletype))
      {
        s_extraRuleType.Add(ruletype);
      }
    }

    /// <summary>
    /// Writes the whole collection to a file and closes the writer once serialization returns.
    /// </summary>
    public void ToXmlFile(string filename)
    {
      StreamWriter writer = new StreamWriter(filename);
      ToXmlStreamWriter(writer);
      writer.Close();
      return;
    }

    /// <summary>
    /// The writer is left open here, so the caller keeps control of the stream.
    /// </summary>
    public void ToXmlStream(Stream stream)
    {
      StreamWriter writer = new StreamWriter(stream);
      ToXmlStreamWriter(writer);
    }

    public void ToXmlStreamWriter(StreamWriter writer)
    {
      // A serializer is built on each call from the current list. Only types enlisted before the
      // call can be written, and XmlSerializer throws when it meets a derived type it was not told
      // about.
      Type[] serializetypes = s_extraRuleType.ToArray();
      XmlSerializer _serializer = new XmlSerializer(typeof(PnPRulesCollection), serializetypes);
      _serializer.Serialize(writer, this);
    }

    /// <summary>
    /// Reads a collection from a file and closes the reader whether parsing succeeds or fails, so
    /// the file handle is released even when the XML is invalid.
    /// </summary>
    public static PnPRulesCollection FromXmlFile(string filename)
    {
      StreamReader reader = new StreamReader(filename);
      PnPRulesCollection tcoll = null;
      try
      {
        tcoll = FromXmlStreamReader(reader);
      }
      catch (Exception e)
      {
        reader.Close();
        throw (e);  // rethrow with stream closed first
      }
      reader.Close();
      return tcoll;
    }

    /// <summary>
    /// Closing the StreamReader here also closes the caller's underlying stream, on success as well
    /// as on failure.
    /// </summary>
    public static PnPRulesCollection FromXmlStream(Stream stream)
    {
      StreamReader reader = new StreamReader(stream);
      PnPRulesCollection tcoll = null;
      try
      {
        tcoll = FromXmlStreamReader(reader);
      }
      catch (Exception e)
      {
        reader.Close();
        throw (e);  // rethrow with stream closed first
      }
      reader.Close();
      return tcoll;
    }

    public static PnPRulesCollection FromXmlStreamReader(StreamReader reader)
    {
      // Uses the same enlisted types as serialization. A file that holds a custom rule type can be
      // read back only after that type has been enlisted again in this process.
      Type[] serializetypes = s_extraRuleType.ToArray();
      XmlSerializer deserializer = new XmlSerializer(typeof(PnPRulesCollection), serializetypes);
      return (PnPRulesCollection)deserializer.Deserialize(reader);
    }

  }
#endregion PnPRulesCollection

#region PnPRule
  /// <summary>
  /// Base rule: a named collection item that can be executed and validated against a context,
  /// cloned, and written to XML on its own. XmlInclude lets the serializer handle PnPClassRule
  /// wherever a PnPRule is declared.
  /// </summary>
  [Serializable]
  [XmlInclude(typeof(PnPClassRule))]
  public abstract class PnPRule : PnPCollectionItem, ICloneable
  {
    /// <summary>
    /// A new rule starts unvalidated, so a class rule validates itself on its first Execute.
    /// </summary>
    public PnPRule() : base() { m_Validated = false; }

    public PnPRule(string name) : base(name) { }

    /// <summary>
    /// Has this rule been validated.
    /// </summary>
    [XmlIgnore]
    public bool Validated
    {
      get { return m_Validated; }
    }


    /// <summary>
    /// The base rule yields DBNull.Value, the empty result used by these operators when nothing is
    /// computed.
    /// </summary>
    public virtual object Execute(PnPExecuteContext ctx)
    {
      return System.DBNull.Value;
    }

    public virtual void Validate(PnPExecuteContext ctx) { }

    /// <summary>
    /// Derived Validate sets this after a successful check. Validated is excluded from XML and the
    /// parameterless constructor clears the flag, so a deserialized rule starts unvalidated.
    /// </summary>
    protected bool m_Validated;

    /// <summary>
    /// Derived rules return a copy of themselves that includes a copy of their operator tree.
    /// </summary>
    public abstract object Clone();

    public void ToXmlFile(string filename)
    {
      System.IO.StreamWriter writer = new System.IO.StreamWriter(filename);
      ToXmlStreamWriter(writer);
      writer.Close();
      return;
    }

    public void ToXmlStream(System.IO.Stream stream)
    {
      System.IO.StreamWriter writer = new System.IO.StreamWriter(stream);
      ToXmlStreamWriter(writer);
    }

    /// <summary>
    /// This serializer is not given the types enlisted on PnPRulesCollection. It knows PnPRule and
    /// the types named by XmlInclude attributes on PnPRule and on PnPOperator.
    /// </summary>
    public void ToXmlStreamWriter(System.IO.StreamWriter writer)
    {
      XmlSerializer _serializer = new XmlSerializer(typeof(PnPRule));
      _serializer.Serialize(writer, this);
    }

    /// <summary>
    /// Reads a single rule from a file and closes the reader both on success and before rethrowing.
    /// </summary>
    public static PnPRule FromXmlFile(string filename)
    {
      System.IO.StreamReader reader = new System.IO.StreamReader(filename);
      PnPRule tcoll = null;
      try
      {
        tcoll = FromXmlStreamReader(reader);
      }
      catch (Exception e)
      {
        reader.Close();
        throw (e);  // rethrow with stream closed first
      }
      reader.Close();
      return tcoll;
    }

    public static PnPRule FromXmlStream(System.IO.Stream stream)
    {
      System.IO.StreamReader reader = new System.IO.StreamReader(stream);
      PnPRule tcoll = null;
      try
      {
        tcoll = FromXmlStreamReader(reader);
      }
      catch (Exception e)
      {
        reader.Close();
        throw (e);  // rethrow with stream closed first
      }
      reader.Close();
      return tcoll;
    }

    public static PnPRule FromXmlStreamReader(System.IO.StreamReader reader)
    {
      XmlSerializer deserializer = new XmlSerializer(typeof(PnPRule));
      return (PnPRule)deserializer.Deserialize(reader);
    }
  }

#endregion PnPRule

#region PnPClassRule
  /// <summary>
  /// A rule that names a table (Classname), checked through the context, and owns one operator tree
  /// that produces its result.
  /// </summary>
  [Serializable]
  public class PnPClassRule : PnPRule
  {
    protected string m_classname;
    protected PnPOperator m_operator;

    public PnPClassRule() { }

    public PnPClassRule(string name, string classname) : base(name) { m_classname = classname; }

    public string Classname
    {
      get { return m_classname; }
      set { m_classname = value; }
    }

    public PnPOperator Operator
    {
      get { return m_operator; }
      set { m_operator = value; }
    }

    public override object Execute(PnPExecuteContext ctx)
    {
      // A rule without an operator yields DBNull.Value here, while Validate rejects it. The check
      // comes first, so an incomplete rule can run without throwing.
      if (Operator == null) { return System.DBNull.Value; }

      // Validation runs on the first Execute and is skipped afterwards. If it throws, m_Validated
      // stays false and the next Execute tries again.
      if (!Validated)
      {
        Validate(ctx);
      }
      return Operator.Execute(ctx);
    }

    /// <summary>
    /// The table check comes first, then the operator's presence, then the operator tree.
    /// m_Validated is set only after every step returns, so any exception leaves the rule
    /// unvalidated.
    /// </summary>
    public override void Validate(PnPExecuteContext ctx)
    {
      ctx.ValidateTable(Classname);
      if (Operator == null)
      {
        throw new System.Exception(LocalResources.IDS_ERR_INCOMPLETE_RULE);
      }
      Operator.Validate(ctx);

      m_Validated = true;

      return;
    }

    /// <summary>
    /// The clone is built through the parameterless constructor, so it starts unvalidated and
    /// validates again on its first Execute. Its operator tree is cloned, so edits to the copy do
    /// not reach this rule.
    /// </summary>
    override public object Clone()
    {
      PnPClassRule rule = new PnPClassRule();
      rule.Name = Name;
      rule.Classname = Classname;
      if (Operator != null)
      {
        rule.Operator = (PnPOperator)Operator.Clone();
      }

      return rule;
    }

  }
#endregion PnPClassRule

#region PnPOperator

////////////////////////////////////////////
// PnPOperator
////////////////////////////////////////////
//          (Abstract, Base class)
//               PnPOperator
////////////////////////////////////////////
//
// Validate, Execute, Clone
////////////////////////////////////////////
[Serializable]
[XmlInclude(typeof(PnPCategoryProperty))]
[XmlInclude(typeof(PnPDrawingProperty))]
[XmlInclude(typeof(PnPTableColumn))]
[XmlInclude(typeof(PnPAnyRelatedTableColumn))]
[XmlInclude(typeof(PnPRelatedTableColumn))]
[XmlInclude(typeof(PnPSwitch))]
[XmlInclude(typeof(PnPAssignment))]
[XmlInclude(typeof(PnPLiteral))]
[XmlInclude(typeof(PnPObjectProperty))]
[XmlInclude(typeof(PnPProjectProperty))]
[XmlInclude(typeof(PnPVariable))]
public abstract class PnPOperator : ICloneable
{

  /// <summary>
  /// Base operators evaluate to DBNull.Value, the empty result.
  /// </summary>
  public virtual object Execute(PnPExecuteContext ctx)
  {
    return System.DBNull.Value;
  }

  /// <summary>
  /// The base accepts anything; derived operators check their children and variables through the
  /// context.
  /// </summary>
  public virtual void Validate(PnPExecuteContext ctx)
  {
  }
  
  /// <summary>
  /// Each operator copies its children as well, because rule, case and switch clones call this on
  /// their subtrees.
  /// </summary>
  public abstract object Clone();
}

////////////////////////////////////////////
// PnPSwitch (operator)
////////////////////////////////////////////
//     PnPSwitch : PnPOperator
////////////////////////////////////////////
//                public
// 
// Switch based on switch operand (from a
// set of case operands), assign to target,
// with default.
////////////////////////////////////////////
public class PnPCase : ICloneable
{
  /// <summary>
  /// The key is compared with the switch operand's result by its own Equals and hash code, so, for
  /// example, the int 1 does not match the string "1".
  /// </summary>
  protected object m_key;
  protected PnPOperator m_action;

  public PnPCase() { }

  public PnPCase(object key, PnPOperator action)
  {
    m_key = key;
    m_action = action;
  }

  public object Key
  {
    get { return m_key; }
    set { m_key = value; }
  }

  public PnPOperator Action
  {
    get { return m_action; }
    set { m_action = value; }
  }

  /// <summary>
  /// The key object is shared with the clone by reference, while the action tree is cloned. A case
  /// without an action clones to a case without an action.
  /// </summary>
  public object Clone()
  {
    PnPCase nc = new PnPCase();
    nc.Key = Key;
    if (Action != null)
    {
      nc.Action = (PnPOperator)Action.Clone();
    }
    return nc;
  }
}

[Serializable]
public class PnPSwitch : PnPOperator
{
  protected PnPOperator m_swop;
  protected List<PnPCase> m_cases;
  protected PnPOperator m_defop;
  /// <summary>
  /// Key-to-action lookup that AddCase and RemoveCase keep in step with m_cases. Execute rebuilds
  /// it when its count differs from the list.
  /// </summary>
  protected Dictionary<object, PnPOperator> m_casemap;

  // default is unassigned
  public PnPSwitch()
  {
    m_cases = new List<PnPCase>();
    m_swop = null;
    m_defop = null;
    m_casemap = new Dictionary<object, PnPOperator>();
  }

  public PnPSwitch(PnPOperator swop, PnPOperator defop)
  {
    m_cases = new List<PnPCase>();
    m_swop = swop;
    m_defop = defop;
    m_casemap = new Dictionary<object, PnPOperator>();
  }

  public PnPOperator SwitchOperand
  {
    get { return m_swop; }
    set { m_swop = value; }
  }

  /// <summary>
  /// The getter returns the live list, so adding to it directly bypasses the map. The setter
  /// rebuilds both through AddCase, so a duplicate key in the given list throws and keeps only the
  /// cases before it.
  /// </summary>
  public List<PnPCase> CaseItems
  {
    get { return m_cases; }
    set
    {
      m_cases = new List<PnPCase>();
      m_casemap = new Dictionary<object, PnPOperator>();
      foreach (PnPCase cval in value)
      {
        AddCase(cval);
      }
    }
  }

  /// <summary>
  /// A key that is already present is rejected, so each key maps to one action. The case is added
  /// to the list and the map together.
  /// </summary>
  public void AddCase(PnPCase ci)
  {
    if (m_casemap.ContainsKey(ci.Key))
    {
      throw new System.Exception(LocalResources.IDS_ERR_CASE_EXISTS);
    }
    m_cases.Add(ci);
    m_casemap.Add(ci.Key, ci.Action);
  }

  public bool HasCase(object caseval)
  {
    return m_casemap.ContainsKey(caseval);
  }

  /// <summary>
  /// Searches the list linearly with Key.Equals and returns the first matching case, or null.
  /// Unlike HasCase, it hands back the case, so its Action can be replaced in place.
  /// </summary>
  public PnPCase FindCase(object caseval)
  {
    foreach (PnPCase tcase in m_cases)
    {
      if (tcase.Key.Equals(caseval))
      {
        return tcase;
      }
    }

    return null;
  }

  /// <summary>
  /// Throws when the key is not mapped. Otherwise it removes the first list entry with that key,
  /// then the map entry.
  /// </summary>
  public void RemoveCase(object caseval)
  {
    if (!m_casemap.ContainsKey(caseval))
    {
      throw new System.Exception(LocalResources.IDS_ERR_CASE_EXISTS);
    }

    foreach (PnPCase tcase in m_cases)
    {
      if (tcase.Key.Equals(caseval))
      {
        m_cases.Remove(tcase);
        // Leaving the loop right after Remove stops enumeration of the changed list, which would
        // otherwise throw.
        break;
      }
    }
    m_casemap.Remove(caseval);
  }

  public PnPOperator Default
  {
    get { return m_defop; }
    set { m_defop = value; }
  }

  public override object Execute(PnPExecuteContext ctx)
  {
    // if we haven't already built the case map, do it now
    if ((m_casemap == null) || (CaseItems.Count != m_casemap.Count))
    {
      // The map is rebuilt when it is null or its count differs from the list, as after cases are
      // added directly to CaseItems (Clone does this). Duplicate keys keep the first action: the
      // list [A->x, B->y, A->z] gives {A: x, B: y}, whose count of 2 against 3 triggers a rebuild
      // on every call.
      m_casemap = new Dictionary<object, PnPOperator>();
      foreach (PnPCase tcase in CaseItems)
      {
        if (!m_casemap.ContainsKey(tcase.Key))
        {
          m_casemap.Add(tcase.Key, tcase.Action);
        }
      }
    }
    // The switch operand is evaluated once per call, and its result is the lookup key.
    object res = m_swop.Execute(ctx);

    PnPOperator item;
    // With cases "1" and "2", an operand result of "2" runs the action of "2". A result of "3"
    // falls to Default, and with no Default the result is DBNull.Value.
    if (m_casemap.TryGetValue(res, out item))
    {
      return item.Execute(ctx);
    }

    if (m_defop != null)
    {
      return m_defop.Execute(ctx);
    }
    // return empty value
    return System.DBNull.Value;
  }

  /// <summary>
  /// Validates the switch operand, each case action in list order, and then the default if one is
  /// set. The first exception stops the rest.
  /// </summary>
  public override void Validate(PnPExecuteContext ctx)
  {
    m_swop.Validate(ctx);

    foreach (PnPCase tcase in m_cases)
    {
      tcase.Action.Validate(ctx);
    }

    if (m_defop != null)
    {
      m_defop.Validate(ctx);
    }
    return;
  }

  /// <summary>
  /// The copy starts with an empty list and map, and cases are added straight to its list without
  /// AddCase, so its map is filled by its first Execute.
  /// </summary>
  override public object Clone()
  {
    PnPSwitch st = new PnPSwitch();
    if (SwitchOperand != null)
    {
      st.SwitchOperand = (PnPOperator)SwitchOperand.Clone();
    }
    if (Default != null)
    {
      st.Default = (PnPOperator)Default.Clone();
    }

    foreach (PnPCase tcase in CaseItems)
    {
      st.CaseItems.Add((PnPCase)tcase.Clone());
    }

    return st;
  }
}

////////////////////////////////////////////
// PnPAssignment (operator)
////////////////////////////////////////////
//     PnPAssignment : PnPOperator
////////////////////////////////////////////
//                public
// 
// Assign to a target object a source value.
////////////////////////////////////////////
[Serializable]
public class PnPAssignment : PnPOperator
{
  /// <summary>
  /// The target is a variable, so the context can write it; the source may be any operator.
  /// </summary>
  protected PnPVariable m_target;
  protected PnPOperator m_source;

  public PnPAssignment()
  {
    m_target = null;
    m_source = null;
  }

  public PnPAssignment(PnPVariable target, PnPOperator source)
  {
    m_target = target;
    m_source = source;
  }

  public PnPVariable Target
  {
    get { return m_target; }
    set { m_target = value; }
  }

  public PnPOperator Source
  {
    get { return m_source; }
    set { m_source = value; }
  }

  // assign to target and return value
  public override object Execute(PnPExecuteContext ctx)
  {
    // The source is evaluated before the write and its value is returned, so an assignment used as
    // a case action makes the switch return the assigned value.
    object res = m_source.Execute(ctx);

    ctx.SetVariableValue(m_target, res);

    return res;
  }

  public override void Validate(PnPExecuteContext ctx)
  {
    m_source.Validate(ctx);
    // The source is checked first, then the target variable.
    ctx.ValidateVariable(m_target);
    return;
  }

  override public object Clone()
  {
    // A null target or source stays null in the copy.
    PnPAssignment st = new PnPAssignment();
    if (Target != null)
    {
      st.Target = (PnPVariable)Target.Clone();
    }
    if (Source != null)
    {
      st.Source = (PnPOperator)Source.Clone();
    }

    return st;
  }
}

////////////////////////////////////////////
// PnPLiteral (operator)
////////////////////////////////////////////
//     PnPLiteral : PnPOperator
////////////////////////////////////////////
//                public
// 
// Simple string source for assignment operator.
////////////////////////////////////////////
[Serializable]
public class PnPLiteral : PnPOperator
{
  /// <summary>
  /// A fixed value returned as is. The default is DBNull.Value.
  /// </summary>
  protected object m_value;

  public PnPLiteral()
  {
    m_value = System.DBNull.Value;
  }

  public PnPLiteral(object val)
  {
    m_value = val;
  }

  public object Value
  {
    get { return m_value; }
    set { m_value = value; }
  }

  public override object Execute(PnPExecuteContext ctx)
  {
    return this.Value;
  }

  public override void Validate(PnPExecuteContext ctx)
  {
    return;
  }

  override public object Clone()
  {
    // The copy shares the same value object, which for immutable values such as strings is the
    // same as copying it.
    return new PnPLiteral(Value);
  }

}

////////////////////////////////////////////
// PnPVariable (operator)
////////////////////////////////////////////
//              PnPVariable
//                 |
//                 |
//                / \
//               /   \
//              /     \
// TableColumn  AnyRelatedTableColumn  RelatedTableColumn   ObjectProperty
////////////////////////////////////////////
//                public
// 
// Operators that refer to values stored as 
// entities in objects and databases.
////////////////////////////////////////////

[Serializable]
public abstract class PnPVariable : PnPOperator
{
}

////////////////////////////////////////////
// PnPTableColumn (operator)
////////////////////////////////////////////
//     PnPTableColumn : PnPVariable
////////////////////////////////////////////
//                public
// 
// Represents a primitive row and column in
// a DataObjects table.
////////////////////////////////////////////
[Serializable]
public class PnPTableColumn : PnPVariable
{
  /// <summary>
  /// Only the column name is stored, so the table and row it refers to come from the context.
  /// </summary>
  protected string m_colname;

  public PnPTableColumn()
  {
    m_colname = string.Empty;
  }

  public PnPTableColumn(string propertyname)
  {
    m_colname = propertyname;
  }

  public string ColumnName
  {
    get { return m_colname; }
    set { m_colname = value; }
  }

  /// <summary>
  /// Reading and checking are handed to the context, which receives this object and so its column
  /// name.
  /// </summary>
  public override object Execute(PnPExecuteContext ctx)
  {
    return ctx.GetVariableValue(this);
  }

  public override void Validate(PnPExecuteContext ctx)
  {
    ctx.ValidateVariable(this);
  }

  override public object Clone()
  {
    return new PnPTableColumn(ColumnName);
  }
}

////////////////////////////////////////////
// PnPAnyRelatedTableColumn (operator)
////////////////////////////////////////////
//     PnPAnyRelatedTableColumn : PnPVariable
////////////////////////////////////////////
//                public
// 
// Represents a  related row and column in
// a DataObjects table, where it doesn't
// matter which direction the relationship.
////////////////////////////////////////////
[Serializable]
public class PnPAnyRelatedTableColumn : PnPVariable
{
  /// <summary>
  /// Table and column of a related row, with no relationship type or roles, unlike
  /// PnPRelatedTableColumn.
  /// </summary>
  protected string m_tabname;
  protected string m_colname;

  public PnPAnyRelatedTableColumn()
  {
    m_tabname = string.Empty;
    m_colname = string.Empty;
  }

  public PnPAnyRelatedTableColumn(string tabname, string propertyname)
  {
    m_tabname = tabname;
    m_colname = propertyname;
  }

  public string TableName
  {
    get { return m_tabname; }
    set { m_tabname = value; }
  }

  public string ColumnName
  {
    get { return m_colname; }
    set { m_colname = value; }
  }

  public override object Execute(PnPExecuteContext ctx)
  {
    return ctx.GetVariableValue(this);
  }

  public override void Validate(PnPExecuteContext ctx)
  {
    ctx.ValidateVariable(this);
  }

  override public object Clone()
  {
    return new PnPAnyRelatedTableColumn(TableName, ColumnName);
  }
}

////////////////////////////////////////////
// PnPRelatedTableColumn (operator)
////////////////////////////////////////////
//     PnPRelatedTableColumn : PnPVariable
////////////////////////////////////////////
//                public
// 
// Represents a related row and column in
// a DataObjects table.
////////////////////////////////////////////
[Serializable]
public class PnPRelatedTableColumn : PnPVariable
{
  /// <summary>
  /// Relationship type, source and target roles, table and column, all passed unchanged to the
  /// context through this object.
  /// </summary>
  protected string m_rtname;
  protected string m_srole;
  protected string m_trole;
  protected string m_tabname;
  protected string m_colname;

  public PnPRelatedTableColumn()
  {
    m_rtname = string.Empty;
    m_srole = string.Empty;
    m_trole = string.Empty;
    m_tabname = string.Empty;
    m_colname = string.Empty;
  }

  public PnPRelatedTableColumn(string rtype, string srole, string trole, string tabname, string propertyname)
  {
    m_rtname = rtype;
    m_srole = srole;
    m_trole = trole;
    m_tabname = tabname;
    m_colname = propertyname;
  }

  public string RelationshipTypeName
  {
    get { return m_rtname; }
    set { m_rtname = value; }
  }

  public string SourceRole
  {
    get { return m_srole; }
    set { m_srole = value; }
  }

  public string TargetRole
  {
    get { return m_trole; }
    set { m_trole = value; }
  }

  public string TableName
  {
    get { return m_tabname; }
    set { m_tabname = value; }
  }

  public string ColumnName
  {
    get { return m_colname; }
    set { m_colname = value; }
  }

  public override object Execute(PnPExecuteContext ctx)
  {
    return ctx.GetVariableValue(this);
  }

  public override void Validate(PnPExecuteContext ctx)
  {
    ctx.ValidateVariable(this);
  }

  override public object Clone()
  {
    // All five names are passed in constructor order: relationship type, source role, target role,
    // table, column.
    return new PnPRelatedTableColumn(RelationshipTypeName, SourceRole, TargetRole, TableName, ColumnName);
  }
}

////////////////////////////////////////////
// PnPObjectProperty (operator)
////////////////////////////////////////////
//     PnPObjectProperty : PnPVariable
////////////////////////////////////////////
//                public
// 
// Represents graphical object properties.  For example,
// the style of a valve may be translated using a rule
// based on the size.
////////////////////////////////////////////
[Serializable]
public class PnPObjectProperty : PnPVariable
{
  /// <summary>
  /// Names used as category and property. Picklist symbol items assign their symbol name to Styles
  /// / GraphicalStyle through this class.
  /// </summary>
  public static string Styles = "Styles";
  public static string GraphicalStyle = "GraphicalStyle";

  private string m_propname;
  private string m_category;

  public PnPObjectProperty() { }

  public PnPObjectProperty(string category, string propertyname)
  {
    m_category = category;
    m_propname = propertyname;
  }

  public string CategoryName
  {
    get { return m_category; }
    set { m_category = value; }
  }

  public string PropertyName
  {
    get { return m_propname; }
    set { m_propname = value; }
  }

  public override object Execute(PnPExecuteContext ctx)
  {
    return ctx.GetVariableValue(this);
  }

  public override void Validate(PnPExecuteContext ctx)
  {
    ctx.ValidateVariable(this);
  }

  override public object Clone()
  {
    return new PnPObjectProperty(CategoryName, PropertyName);
  }
}

////////////////////////////////////////////
// PnPCategoryProperty (operator)
////////////////////////////////////////////
//     PnPCategoryProperty : PnPVariable
////////////////////////////////////////////
//                public
// 
// Represents custom category properties
////////////////////////////////////////////
[Serializable]
public abstract class PnPCategoryProperty : PnPVariable
{
  private string m_propname;
  private string m_category;

  public PnPCategoryProperty() { }

  public PnPCategoryProperty(string category, string propertyname)
  {
    m_category = category;
    m_propname = propertyname;
  }

  public string CategoryName
  {
    get { return m_category; }
    set { m_category = value; }
  }

  public string PropertyName
  {
    get { return m_propname; }
    set { m_propname = value; }
  }

  /// <summary>
  /// Read and check shared by both subclasses. Clone stays abstract, so each copy keeps its
  /// concrete project or drawing type.
  /// </summary>
  public override object Execute(PnPExecuteContext ctx)
  {
    return ctx.GetVariableValue(this);
  }

  public override void Validate(PnPExecuteContext ctx)
  {
    ctx.ValidateVariable(this);
  }

}

////////////////////////////////////////////
// PnPProjectProperty (operator)
////////////////////////////////////////////
//     PnPProjectProperty : PnPCategoryProperty
////////////////////////////////////////////
//                public
// 
// Represents custom project properties of a
// project object
////////////////////////////////////////////
[Serializable]
public class PnPProjectProperty : PnPCategoryProperty
{
  public PnPProjectProperty() { }

  public PnPProjectProperty(string category, string propertyname)
      : base(category, propertyname) { }

  override public object Clone()
  {
    // Returns the concrete type, so a cloned tree still serializes as a project property.
    return new PnPProjectProperty(CategoryName, PropertyName);
  }

}

////////////////////////////////////////////
// PnPDrawingProperty (operator)
////////////////////////////////////////////
//     PnPDrawingProperty : PnPCategoryProperty
////////////////////////////////////////////
//                public
// 
// Represents custom drawing properties
////////////////////////////////////////////
[Serializable]
public class PnPDrawingProperty : PnPCategoryProperty
{
  public PnPDrawingProperty() { }

  public PnPDrawingProperty(string category, string propertyname)
      : base(category, propertyname) { }

  override public object Clone()
  {
    // Returns the concrete type, so a cloned tree still serializes as a drawing property.
    return new PnPDrawingProperty(CategoryName, PropertyName);
  }

}

#endregion PnPOperator
}
