// Stand-in for Dapper.Contrib (not served here): Insert<T> over Dapper, for the SQLite file the program keeps.
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper.Contrib.Extensions
{
    public static class SqlMapperExtensions
    {
        /// <summary>
        /// Inserts every public property except [Key] and [Computed] into the [Table] of T, sets the key
        /// and returns the new id.
        /// </summary>
        public static long Insert<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null) where T : class
        {
            var type = typeof(T);
            var table = type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name + "s";
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToList();
            var key = props.FirstOrDefault(p => p.IsDefined(typeof(KeyAttribute)));
            var columns = props.Where(p => p != key && !p.IsDefined(typeof(ComputedAttribute))).Select(p => p.Name).ToList();

            var sql = "insert into " + table + " (" + string.Join(", ", columns) + ") values (" +
                      string.Join(", ", columns.Select(c => "@" + c)) + "); select last_insert_rowid();";
            var id = connection.ExecuteScalar<long>(sql, entity, transaction);
            if (key != null && key.CanWrite)
            {
                key.SetValue(entity, System.Convert.ChangeType(id, key.PropertyType));
            }
            return id;
        }
    }
}
