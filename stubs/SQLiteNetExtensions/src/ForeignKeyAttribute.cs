// Stand-in for SQLiteNetExtensions (not served by any registry here): the one attribute the data model uses.
// It names the table a column refers to; the connection adds an index on such a column.
using System;

namespace SQLiteNetExtensions.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : Attribute
    {
        public ForeignKeyAttribute(Type foreignType)
        {
            ForeignType = foreignType;
        }

        public Type ForeignType { get; }
    }
}
