using System;
using System.Data;
using System.Data.SqlClient;

namespace PRIVEVEX.Noah.CommonUtil
{
    public static class Utilities
    {
        /// <summary>
        /// True when the first table of the data set holds at least one row.
        /// </summary>
        public static bool CheckDataSetOK(DataSet ds)
        {
            return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// The value of the command's parameter "@key", else of "@otherKey", else defaultValue,
        /// converted to T.
        /// </summary>
        public static T GetComboDataFromStringKey<T>(SqlCommand command, string key, string otherKey, string defaultValue)
        {
            object value = defaultValue;

            if (command.Parameters.Contains("@" + key))
                value = command.Parameters["@" + key].Value;
            else if (command.Parameters.Contains("@" + otherKey))
                value = command.Parameters["@" + otherKey].Value;

            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
