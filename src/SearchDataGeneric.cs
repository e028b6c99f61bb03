using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using log4net;
using NOAHDatabaseCore;

namespace NoahDatabaseCore.AdvancedSearch
{
    internal enum SearchOperator
    {
        StartsWith
    }

    /// <summary>
    /// One text criterion on a field; StartsWith is a prefix match, the SQL around the parameter
    /// adds the '%'.
    /// </summary>
    internal class SearchDataGeneric
    {
        private readonly string _field;
        private readonly string _value;

        public SearchDataGeneric(string field, SearchOperator searchOperator, string value)
        {
            _field = field;
            _value = value;
        }

        internal void AddParameters(SqlCommand command, string parameterName)
        {
            command.Parameters.Add(parameterName, SqlDbType.NVarChar).Value = _value;
        }

        /// <summary>
        /// Distinct IDs of the patients whose GUInformation or OtherInformation field starts with the
        /// value; null on failure.
        /// </summary>
        internal List<int> GetPatientsFromOtherData(MSSQL2000DataManager mgr)
        {
            try
            {
                SqlCommand command = new SqlCommand("SELECT DISTINCT G.PatientID FROM GUInformation G" +
                    " INNER JOIN OtherInformation OT ON G.PatientID = OT.PatientID" +
                    " WHERE " + _field + " LIKE @Value + '%'");
                AddParameters(command, "@Value");

                return new SearchHelper(mgr).DoQuery(command, "Other data - " + _field);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.Message, ex);
                return null;
            }
        }
    }
}
