// Stand-in for Dapper.Contrib (not served here): marks a property that is no column, left out of an insert.
using System;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ComputedAttribute : Attribute
    {
    }
}
