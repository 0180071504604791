// Stand-in for Dapper.Contrib (not served here): the table name of an entity, read by SqlMapperExtensions.Insert.
using System;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName)
        {
            Name = tableName;
        }

        public string Name { get; set; }
    }
}
