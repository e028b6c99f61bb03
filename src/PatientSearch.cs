/*
 * Finds patients by the demographic data on their last-action rows of type 1 for the Patient
 * Indication action. First name, last name and user name match by prefix, and birthday within a
 * range and sex are also filters. GetPatientsFromDemographicData appends one condition per set
 * criterion to a base query through AddToGroup and AddWhere. Those methods share the _command and
 * _whereClauseInUse fields, so the command must be created and the flag set before any condition
 * is added. The identifiers in the search data then pick the GDT or hospital form of the query,
 * and Search turns the resulting ID list into the final result.
 */
using NoahSystemCS_SharedLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using log4net;
using PRIVEVEX.Noah.CommonUtil;
using NOAHDatabaseCore;

namespace NoahDatabaseCore.AdvancedSearch
{
    //// <summary>
    ////     Patient data filter.
    ////     (Patient sex, patient firstname, patient lastname, patient birthdate).
    ////     (Sessions for patients must be a result as well)
    //// </summary>
    internal class PatientSearch
    {
        /// <summary>
        /// True once the query text has a WHERE; after that, AddWhere joins each further condition
        /// with AND or OR.
        /// </summary>
        private bool _whereClauseInUse;
        private SqlCommand _command;
        private readonly List<List<int>> _multiResultList;
        private readonly SearchHelper _searchHelper;

        public PatientSearch(MSSQL2000DataManager mgr)
        {
            _multiResultList = new List<List<int>>();
            _searchHelper = new SearchHelper(mgr);
        }

        #region Methods

        /// <summary>
        /// With a WHERE already in place, the condition is joined by AND for LogicalOperator.And
        /// and by OR for any other value, including None. Otherwise, or when overridingWhereClause
        /// is set, it starts a new WHERE and sets the flag. The value goes as a string to
        /// SearchDataGeneric, which adds the parameter to _command, so the SQL text holds only the
        /// parameter name.
        /// </summary>
        private string AddWhere<T>(LogicalOperator logicalOperator, string condition, string parameterName, SqlDbType parameterType, T dataValue, bool overridingWhereClause = false)
        {
            string whereClauseOperator;

            if (_whereClauseInUse && !overridingWhereClause)
            {
                whereClauseOperator = logicalOperator == LogicalOperator.And ? "AND" : "OR";
            }
            else
            {
                whereClauseOperator = "WHERE";
                _whereClauseInUse = true;
            }

            string whereClause = String.Format(" {0} {1} ", whereClauseOperator, condition);

            SearchDataGeneric data = new SearchDataGeneric(parameterName, SearchOperator.StartsWith, Convert.ToString(dataValue));
            data.AddParameters(_command, parameterName);

            return whereClause;
        }

        /// <summary>
        /// The base query already holds the WHERE clause, so every criterion is joined to it with
        /// AND/OR.
        /// </summary>
        private string AddToGroup<T>(LogicalOperator logicalOperator, string condition, string parameterName, SqlDbType parameterType, T dataValue, ref int groupCount)
        {
            // Counts each condition added to the query.
            groupCount++;

            return AddWhere(logicalOperator, condition, parameterName, parameterType, dataValue);
        }

        internal bool Search(AdvancedSearchData asd, ref List<int> finalResultList)
        {
            if (asd == null)
                return true;

            // Only one list is stacked per call here, so on a fresh instance the final list is
            // just the demographic query's IDs. A null from a missing identifier list makes Search
            // return false.
            List<int> result = GetPatientsFromDemographicData(asd);

            if (result == null)
                return false;

            if (!_searchHelper.ContinueSearch(result, _multiResultList))
            {
                finalResultList = new List<int>();
                return true;
            }

            finalResultList = _searchHelper.ReduceMultiResultList(_multiResultList);
            return true;
        }

        private List<int> GetPatientsFromDemographicData(AdvancedSearchData asd)
        {
            // A birthday bound equal to this exact string is treated as unset; any other text is
            // parsed with Convert.ToDateTime.
            const string noDateValue = "0001-01-01 00:00:00.000";
            const string userType = "Patient";

            // The base query already contains a WHERE, and every criterion is joined to it with AND.
            string queryDefaultSchema = " SELECT Patient.PatientID, Patient.Birthday FROM [NOAHDatabaseName].dbo.Patient  " + 
                                        " INNER JOIN Session S ON Patient.PatientID = S.PatientID AND Patient.SessionTimestamp = S.Timestamp " + 
                                        " INNER JOIN LastAction LA ON S.ActionID = LA.ActionID   " + 
                                        " INNER JOIN Action A ON S.ActionID = A.Id " +
                                        " WHERE (LA.LastActionType = 1) AND (A.ActionName = 'Patient Indication') " + 
                                        " AND LA.UserType = '" + userType + "' ";

            _command = new SqlCommand();
            // The base query already has a WHERE, so this flag must be true before AddToGroup
            // runs; otherwise the first condition would add a second WHERE.
            _whereClauseInUse = true;

            int groupCount = 0;

            if (!string.IsNullOrEmpty(asd.PatientFirstName))
            {
                queryDefaultSchema += AddToGroup(LogicalOperator.And, "LA.FirstName LIKE @FirstName + '%'", "@FirstName", SqlDbType.NVarChar, asd.PatientFirstName, ref groupCount);
            }

            if (!string.IsNullOrEmpty(asd.PatientLastName))
            {
                queryDefaultSchema += AddToGroup(LogicalOperator.And, "LA.LastName LIKE @LastName + '%' ", "@LastName", SqlDbType.NVarChar, asd.PatientLastName, ref groupCount);
            }

            if (!string.IsNullOrEmpty(asd.UserName))
            {
                queryDefaultSchema += AddToGroup(LogicalOperator.And, "LA.UserName LIKE @UserName + '%'", "@UserName", SqlDbType.NVarChar, asd.UserName, ref groupCount);
            }

            if (asd.PatientBirthDayMax != noDateValue)
            {
                queryDefaultSchema += AddToGroup(LogicalOperator.And, "LA.Birthday <= @BirthdayMax ", "@BirthdayMax", SqlDbType.DateTime, Convert.ToDateTime(asd.PatientBirthDayMax), ref groupCount);
            }

            if (asd.PatientBirthDayMin != noDateValue)
            {
                queryDefaultSchema += AddToGroup(LogicalOperator.And, "LA.Birthday >= @BirthdayMin ", "@BirthdayMin", SqlDbType.DateTime, Convert.ToDateTime(asd.PatientBirthDayMin), ref groupCount);
            }

            // A value of -1 or lower means any sex.
            if (asd.PatientSex > -1)
            {
                queryDefaultSchema += AddToGroup(LogicalOperator.And, "LA.Sex = @Sex", "@Sex", SqlDbType.Int, asd.PatientSex, ref groupCount);
            }


            // With no identifiers, null is returned even though the command already holds its
            // parameters, and Search treats this as failure.
            if (asd.SearchInDatabaseIdentifiers == null || asd.SearchInDatabaseIdentifiers.Length == 0)
            {
                return null;
            }

            //1) databaseIdentifier=11 is always hospital
            //2) databaseIdentifier=10 is always hospital
            //3) databaseIdentifier=01 is always gdt
            //4) databaseIdentifier=00 does not exist

            int databasesSearch = 0;
            bool hospitalContext = false;

            foreach (int databaseIdentifier in asd.SearchInDatabaseIdentifiers)
            {
                if (databaseIdentifier == 01)/// Only GDT
                {
                    databasesSearch |= 1;
                }
                else /// GDT and Hospital - >  both gdt and hospital,  202=10 and 203=11 are always hospital
                {
                    databasesSearch |= 1;
                    hospitalContext = true;
                }
            }

            // As in the other searches, every identifier sets bit 1, so only hospitalContext
            // decides: {1} gives the GDT branch, and any list with another value gives the
            // hospital branch. The Replace strips every "Database" from the query text.
            if (databasesSearch == 1 && !hospitalContext) /////GDT
            {
                _command.CommandText = queryDefaultSchema.Replace("Database", "");

                // Casts each row's first column to int and its second to DateTime, drops rows with
                // an ID of zero or less, and returns only the IDs.
                return _searchHelper.DatabaseManager.GetListOfThings(_command, d => new PatientIdBirthDay { id = (int)d[0], Birthday = (DateTime)d[1] }, d => d.id > 0).Select(pat => pat.id).ToList();
            }
            else //// Hospital
            {
                _command.CommandText = _searchHelper.DatabaseManager.DatabaseSchema.ModifyQueryForViews(queryDefaultSchema);


                return _searchHelper.DatabaseManager.GetListOfThings(_command, d => new PatientIdBirthDay { id = (int)d[0], Birthday = (DateTime)d[1] }, d => d.id > 0).Select(pat => pat.id).ToList();
            }
        }
        #endregion Methods

        private enum LogicalOperator
        {
            None,   ///< None  
            And,    ///< And  
            Or      ///< Or  
        }
    }
}
