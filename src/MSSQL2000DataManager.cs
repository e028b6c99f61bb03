using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using NoahDatabaseCore.AdvancedSearch;
using NoahSystemCS_SharedLib;

namespace NOAHDatabaseCore
{
    /// <summary>
    /// The data manager on one SQL Server database: it holds the open connection that every
    /// search runs on, and is where a caller starts a search.
    /// </summary>
    public class MSSQL2000DataManager
    {
        private delegate bool SearchMethod(AdvancedSearchData asd, ref List<int> finalResultList);

        public MSSQL2000DataManager(string connectionString)
        {
            DBHelper.ConnectionString = connectionString;
            DBConn = new SqlConnection(connectionString);
            DBConn.Open();
            DatabaseSchema = new DatabaseSchema(DBConn);
        }

        public SqlConnection DBConn { get; }

        public DatabaseSchema DatabaseSchema { get; }

        #region Methods

        /// <summary>
        /// Runs the command on DBConn and converts the first column of each row; only the values
        /// that keep accepts are returned.
        /// </summary>
        public List<T> GetListOfThings<T>(SqlCommand command, Func<object, T> converter, Func<T, bool> keep, bool noProgress = false)
        {
            return GetListOfThings(command, d => converter(d[0]), keep, noProgress);
        }

        /// <summary>
        /// Runs the command on DBConn and converts each row; only the values that keep accepts are
        /// returned.
        /// </summary>
        public List<T> GetListOfThings<T>(SqlCommand command, Func<IDataRecord, T> converter, Func<T, bool> keep, bool noProgress = false)
        {
            command.Connection = DBConn;
            List<T> things = new List<T>();

            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    T thing = converter(reader);
                    if (keep(thing))
                        things.Add(thing);
                }
            }

            return things;
        }

        /// <summary>
        /// Patients by demographic data; null when the search fails.
        /// </summary>
        public List<int> SearchPatients(AdvancedSearchData asd)
        {
            return RunSearch(new PatientSearch(this).Search, asd);
        }

        /// <summary>
        /// Patients with sessions in a date interval; null when the search fails.
        /// </summary>
        public List<int> SearchSessions(AdvancedSearchData asd)
        {
            return RunSearch(new SessionSearch(this).Search, asd);
        }

        /// <summary>
        /// Patients by other data and categories; null when the search fails.
        /// </summary>
        public List<int> SearchOtherData(AdvancedSearchData asd)
        {
            return RunSearch(new OtherSearch(this).Search, asd);
        }

        /// <summary>
        /// Patients in any of the categories; null when the search fails.
        /// </summary>
        public List<int> SearchCategories(AdvancedSearchData asd)
        {
            return RunSearch(new OtherSearch(this).SearchCategory, asd);
        }

        public List<Tuple<Noah4Patient, List<Noah4Action>>> GetJournalActions()
        {
            return new SearchHelper(this).GetJournalActions();
        }

        public void GetActionData(int id, out byte[] publicBlob, out byte[] privateBlob)
        {
            new SearchHelper(this).GetActionData(id, out publicBlob, out privateBlob);
        }

        private static List<int> RunSearch(SearchMethod search, AdvancedSearchData asd)
        {
            List<int> finalResultList = new List<int>();

            return search(asd, ref finalResultList) ? finalResultList : null;
        }

        #endregion Methods
    }
}
