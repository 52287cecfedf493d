// Stand-in for the attributes of SQLite.Net-PCL (not served by any registry here).
// Only the attributes that the data model uses; SQLiteConnection reads them to lay out its tables.
using System;

namespace SQLite.Net.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
    }

    /// <summary>A column default; the value is used when the column is created.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultAttribute : Attribute
    {
        public DefaultAttribute(bool usePropertyValue = false, object value = null)
        {
            UsePropertyValue = usePropertyValue;
            Value = value;
        }

        public bool UsePropertyValue { get; }

        public object Value { get; }
    }
}
