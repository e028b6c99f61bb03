using System;
using System.Data.SqlClient;

namespace NOAHDatabaseCore
{
    /// <summary>
    /// The schema of the manager's database.
    /// </summary>
    public class DatabaseSchema
    {
        private readonly SqlConnection _connection;

        public DatabaseSchema(SqlConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Puts the connection's database name in place of the [NOAHDatabaseName] placeholder.
        /// </summary>
        public string ModifyQueryForViews(string query)
        {
            return query.Replace("[NOAHDatabaseName]", "[" + _connection.Database + "]");
        }
    }

    public static class DBHelper
    {
        /// <summary>
        /// The connection string in use: that of the data manager created last.
        /// </summary>
        internal static string ConnectionString { get; set; }

        /// <summary>
        /// A value of the connection string in use, such as "database".
        /// </summary>
        public static string GetConnectionParameter(string key)
        {
            return Convert.ToString(new SqlConnectionStringBuilder(ConnectionString)[key]);
        }
    }
}
