/*
 * Exposes a relationship view's columns to .NET data binding. Each descriptor is backed by one of
 * three sources: a role (an id typed as long), a relationship property, or a system column (PnPID,
 * GUID or timestamp) chosen by m_syspropid. The static factories copy the attributes of the
 * value's type and fill in only the matching source field. GetValue and SetValue read or write a
 * PnPRowView by the resolved column name, and Compare and AsDataColumn support sorting and
 * building a DataTable.
 */
using System;
using System.ComponentModel;
using System.Data;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPRelationshipViewPropertyDescriptor : PnPPropertyDescriptor
    {

        /// <summary>
        /// Codes for m_syspropid. NOTDEFINED_ID marks a descriptor backed by a role or a property
        /// instead of a system column.
        /// </summary>
        public static int NOTDEFINED_ID = -1;
        public static int PNPID_ID = 0;
        public static int GUID_ID = 1;
        public static int TIMESTAMP_ID = 2;


        protected PnPRoleType m_roletype;
        protected PnPRelationshipProperty m_prop;
        protected int m_syspropid = NOTDEFINED_ID;
        /// <summary>
        /// A role column holds an id, so it takes its attributes from long and has no property or
        /// system code.
        /// </summary>
        public static PnPRelationshipViewPropertyDescriptor Create(PnPRoleType role)
        {
            // The base constructor needs an Attribute[], so the AttributeCollection is copied
            // element by element. The other factories repeat this step.
            AttributeCollection attrs = TypeDescriptor.GetAttributes(typeof(long));
            Attribute[] attr = new Attribute[attrs.Count];
            for (int i = 0; i < attrs.Count; i++)
            {
                attr[i] = attrs[i];
            }
            return new PnPRelationshipViewPropertyDescriptor(role.Name, attr, role, null, NOTDEFINED_ID);
        }
        /// <summary>
        /// A property column takes its attributes from the property's own declared type.
        /// </summary>
        public static PnPRelationshipViewPropertyDescriptor Create(PnPRelationshipProperty prop)
        {
            AttributeCollection attrs = TypeDescriptor.GetAttributes(prop.PropertyType);
            Attribute[] attr = new Attribute[attrs.Count];
            for (int i = 0; i < attrs.Count; i++)
            {
                attr[i] = attrs[i];
            }

            return new PnPRelationshipViewPropertyDescriptor(prop.Name, attr, null, prop, NOTDEFINED_ID);

        }

        public static PnPRelationshipViewPropertyDescriptor CreateID()
        {
            AttributeCollection attrs = TypeDescriptor.GetAttributes(typeof(long));
            Attribute[] attr = new Attribute[attrs.Count];
            for (int i = 0; i < attrs.Count; i++)
            {
                attr[i] = attrs[i];
            }

            return new PnPRelationshipViewPropertyDescriptor(PnPDatabase.PnPID, attr, null, null, PNPID_ID);

        }

        public static PnPRelationshipViewPropertyDescriptor CreateGuid()
        {
            AttributeCollection attrs = TypeDescriptor.GetAttributes(typeof(Guid));
            Attribute[] attr = new Attribute[attrs.Count];
            for (int i = 0; i < attrs.Count; i++)
            {
                attr[i] = attrs[i];
            }

            return new PnPRelationshipViewPropertyDescriptor(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, attr, null, null, GUID_ID);

        }

        public static PnPRelationshipViewPropertyDescriptor CreateTimestamp()
        {
            AttributeCollection attrs = TypeDescriptor.GetAttributes(typeof(long));
            Attribute[] attr = new Attribute[attrs.Count];
            for (int i = 0; i < attrs.Count; i++)
            {
                attr[i] = attrs[i];
            }

            return new PnPRelationshipViewPropertyDescriptor(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, attr, null, null, TIMESTAMP_ID);

        }
        /// <summary>
        /// The factories set exactly one source: role, prop, or a sysid other than NOTDEFINED_ID.
        /// The constructor does not check this, and the getters below test the sources in a fixed
        /// order.
        /// </summary>
        internal PnPRelationshipViewPropertyDescriptor(string name, Attribute[] attrs, PnPRoleType role, PnPRelationshipProperty prop, int sysid) : base(name, attrs)
        {
            this.m_roletype = role;
            this.m_prop = prop;
            this.m_syspropid = sysid;
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }
        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }

        public override Type ComponentType
        {
            get { return typeof(PnPDataView); }
        }

        public override bool IsReadOnly
        {
            get
            {
                // currently we lack an interface to the database to set these roles and properties
                if (this.m_roletype != null)  // role names cannot be changed through view
                {
                    return true;
                }
                // System columns are read-only, so only property-backed descriptors are writable.
                if (this.m_syspropid != NOTDEFINED_ID)
                {
                    return true;
                }
                return false;
            }
        }

        public override Type PropertyType
        {
            get
            {
                // The type is resolved as role, then property, then system code. A Guid comes out
                // only for GUID_ID; every other case, including no source at all, falls back to
                // long.
                if (this.m_roletype != null)
                {
                    return typeof(long);
                }
                if (this.m_prop != null)
                {
                    return this.m_prop.PropertyType;
                }
                if (m_syspropid == PNPID_ID || m_syspropid == TIMESTAMP_ID)
                {
                    return (typeof(long));
                }
                if (m_syspropid == GUID_ID)
                {
                    return (typeof(Guid));
                }
                return typeof(long);
            }
        }

        public override void SetValue(object component, object value)
        {
            // Role and system descriptors ignore writes without error, which matches their
            // IsReadOnly value of true.
            if (m_prop == null)  // we don't setvalue on identity fields
            {
                return;
            }
            PnPRowView row = (PnPRowView)component;
            if (row != null)
            {
                row[this.m_prop.Name] = value;
            }
        }

        public override object GetValue(object component)
        {
            PnPRowView row = (PnPRowView)component;
            // The column name is chosen as property, then role, then system code. If nothing
            // matches, propname stays null and the value is DBNull.
            string propname = null;
            if (this.m_prop != null)
            {
                propname = this.m_prop.Name;
            }
            else if (this.m_roletype != null)
            {
                propname = this.m_roletype.Name;
            }
            else if (m_syspropid == PNPID_ID)
            {
                propname = PnPDatabase.PnPID;
            }
            else if (m_syspropid == GUID_ID)
            {
                propname = PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID;
            }
            else if (m_syspropid == TIMESTAMP_ID)
            {
                propname = PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP;
            }
            // A missing name, a null row or a database-null cell all give DBNull.Value rather than
            // null or an exception.
            if (string.IsNullOrEmpty(propname) || row == null || row.IsNull(propname))
            {
                return DBNull.Value;
            }
            return row[propname];

        }

        internal override int Compare(object x, object y)
        {
            // DBNull sorts before any value: Compare(DBNull, 5) is -1, Compare(7, DBNull) is 1,
            // and two DBNulls are equal.
            if (Convert.IsDBNull(x))
            {
                if (Convert.IsDBNull(y))
                {
                    return 0;
                }
                return -1;
            }
            if (Convert.IsDBNull(y))
            {
                return 1;
            }
            // Role ids, PnPID and timestamps compare as Int64. For example, x = 3 and y = 10
            // returns -1.
            if (this.m_roletype != null || m_syspropid == PNPID_ID || m_syspropid == TIMESTAMP_ID)
            {
                long leftid = Convert.ToInt64(x);
                long rightid = Convert.ToInt64(y);
                if (leftid > rightid)
                {
                    return (1);
                }
                if (leftid == rightid)
                {
                    return 0;
                }
                return -1;
            }
            // The GUID system column reaches this branch, and PnPHelpers.GetGuid turns each value
            // into a Guid before comparing.
            if (m_syspropid == GUID_ID || m_syspropid == TIMESTAMP_ID)
            {
                Guid leftid = PnPHelpers.GetGuid(x);
                Guid rightid = PnPHelpers.GetGuid(y);
                return leftid.CompareTo(rightid);
            }
            try
            {
                // Property values are converted to PropertyType with that type's TypeConverter
                // when their runtime type differs, then compared through IComparable. A conversion
                // exception, or a value that is not IComparable, ends at return 0, so the pair
                // counts as equal.
                Type proptype = this.PropertyType;

                TypeConverter tc = TypeDescriptor.GetConverter(proptype);
                if (x.GetType() != proptype)
                {
                    x = tc.ConvertTo(x, proptype);
                }
                if (y.GetType() != proptype)
                {
                    y = tc.ConvertTo(y, proptype);
                }
                if (x is IComparable)
                {
                    return ((IComparable)x).CompareTo(y);
                }
            }
            catch (Exception)
            {
            }
            return (0);
        }

        internal override DataColumn AsDataColumn()
        {
            // The column copies the descriptor's name and resolved type, so a role descriptor
            // yields a long column named after the role.
            DataColumn retval = new DataColumn(this.Name, this.PropertyType);
            retval.ReadOnly = this.IsReadOnly;  // columns are not readonly by default, but propertydescriptor can be readonly
            return retval;

        }
    }
}
