// Stand-in for Dapper.Contrib (not served here): marks the database-generated key, left out of an insert.
using System;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }
}
