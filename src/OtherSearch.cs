/*
 * Filters patients by category membership and by free-text fields, with each set criterion giving
 * a list of patient IDs. Search checks the criteria in a fixed order, runs one query per non-blank
 * field, and stacks each non-empty result through SearchHelper.ContinueSearch. The lists are
 * intersected at the end, so a patient must match every criterion. A null result from a query
 * counts as an error and makes Search return false, while an empty result ends the search at once
 * with an empty final list. The company, agent, doctor, nurse, patient number, PUK and other-info
 * fields use SearchDataGeneric with a starts-with match. The two user-name criteria build their
 * own SQL, choosing a GDT or hospital variant from the database identifiers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using PRIVEVEX.Noah.CommonUtil;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using NOAHDatabaseCore;
using NoahSystemCS_SharedLib;

namespace NoahDatabaseCore.AdvancedSearch
{
    /// <summary>
    /// 	Other data filter.
    /// 	(Company, agent, doctor, nurse, patient number, PUK, other info).
    /// </summary>
    internal class OtherSearch
    {
        /// <summary>
        /// Holds one ID list per matched criterion for the whole life of the instance. Nothing here
        /// clears it, so a second Search or SearchCategory call on the same object also intersects
        /// with lists left by earlier calls.
        /// </summary>
        private readonly List<List<int>> _multiResultList;
        /// <summary>
        /// The helper wraps the manager passed in, so every query here goes through that manager.
        /// </summary>
        private readonly SearchHelper _searchHelper;

        public OtherSearch(MSSQL2000DataManager mgr)
        {
            _multiResultList = new List<List<int>>();
            _searchHelper = new SearchHelper(mgr);
        }

        #region Methods

        /// <summary>
        /// 	Search all
        /// </summary>
        /// <param name="asd">The asd.</param>
        /// <param name="finalResultList">The final result list.</param>
        /// <returns>System.Boolean.</returns>
        internal bool Search(AdvancedSearchData asd, ref List<int> finalResultList)
        {
            // A null asd returns true and leaves finalResultList as the caller passed it. False is
            // returned only when a query yields null; every other path returns true.
            if (asd == null)
                return true;


            // Category IDs are checked first; patients in any one of the listed categories pass
            // this step.
            if (asd.CategoryIDsForPatients != null && asd.CategoryIDsForPatients.Length > 0)
            {
                List<int> result = GetPatientFromCategories(asd);
                if (result == null)
                    return false;

                // An empty result means no patient can match all criteria, so the search stops
                // with an empty list and the later queries never run.
                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            // Blank or whitespace-only values skip the criterion, but the untrimmed value is what
            // gets searched. Each text field maps to a field name given to SearchDataGeneric, here
            // CompanyData, and the starts-with match lets "Sm" find "Smith".
            if (asd.CompanyName != null && asd.CompanyName.Trim() != "")
            {
                var otherDataSearch = new SearchDataGeneric("CompanyData", SearchOperator.StartsWith, asd.CompanyName);

                List<int> result = otherDataSearch.GetPatientsFromOtherData(_searchHelper.DatabaseManager);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            if (asd.CompanyAgentName != null && asd.CompanyAgentName.Trim() != "")
            {
                var otherDataSearch = new SearchDataGeneric("CompanyAgentName", SearchOperator.StartsWith, asd.CompanyAgentName);

                List<int> result = otherDataSearch.GetPatientsFromOtherData(_searchHelper.DatabaseManager);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            if (asd.DoctorName != null && asd.DoctorName.Trim() != "")
            {
                var otherDataSearch = new SearchDataGeneric("DoctorName", SearchOperator.StartsWith, asd.DoctorName);

                List<int> result = otherDataSearch.GetPatientsFromOtherData(_searchHelper.DatabaseManager);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            if (asd.NurseName != null && asd.NurseName.Trim() != "")
            {
                var otherDataSearch = new SearchDataGeneric("NurseName", SearchOperator.StartsWith, asd.NurseName);

                List<int> result = otherDataSearch.GetPatientsFromOtherData(_searchHelper.DatabaseManager);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            if (asd.PatientNumber != null && asd.PatientNumber.Trim() != "")
            {
                var otherDataSearch = new SearchDataGeneric("PatientNumber", SearchOperator.StartsWith, asd.PatientNumber);

                List<int> result = otherDataSearch.GetPatientsFromOtherData(_searchHelper.DatabaseManager);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            if (asd.PUK != null && asd.PUK.Trim() != "")
            {
                // The PUK criterion searches the field named NOAHGUID.
                var otherDataSearch = new SearchDataGeneric("NOAHGUID", SearchOperator.StartsWith, asd.PUK);

                List<int> result = otherDataSearch.GetPatientsFromOtherData(_searchHelper.DatabaseManager);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            if (asd.OtherInfo != null && asd.OtherInfo.Trim() != "")
            {
                var otherDataSearch = new SearchDataGeneric("OtherData", SearchOperator.StartsWith, asd.OtherInfo);

                List<int> result = otherDataSearch.GetPatientsFromOtherData(_searchHelper.DatabaseManager);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            // The two user-name criteria return null when no database identifiers are given, which
            // makes Search return false.
            if (asd.ActionUserName != null && asd.ActionUserName.Trim() != "")
            {
                List<int> result = GetPatientsFromOtherDataBasedOnActionUserName(asd);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            if (asd.PatientUserName != null && asd.PatientUserName.Trim() != "")
            {
                List<int> result = GetPatientsFromOtherDataBasedOnPatientUserName(asd);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            // On a fresh instance with no criterion set, the stack is empty and
            // ReduceMultiResultList returns an empty list, so an empty search yields no patients
            // rather than all of them.
            finalResultList = _searchHelper.ReduceMultiResultList(_multiResultList);
            return true;
        }

        /// <summary>
        /// Searches the category.
        /// </summary>
        /// <param name="asd">AdvancedSearchData.</param>
        /// <param name="finalResultList">The final result list.</param>
        /// <returns>System.Boolean.</returns>
        internal bool SearchCategory(AdvancedSearchData asd, ref List<int> finalResultList)
        {
            // Runs the same category step as Search without the text criteria; the same early exit
            // and intersection apply.
            if (asd == null)
                return true;

            if (asd.CategoryIDsForPatients != null && asd.CategoryIDsForPatients.Length > 0)
            {
                List<int> result = GetPatientFromCategories(asd);
                if (result == null)
                    return false;

                if (!_searchHelper.ContinueSearch(result, _multiResultList))
                {
                    finalResultList = new List<int>();
                    return true;
                }
            }

            finalResultList = _searchHelper.ReduceMultiResultList(_multiResultList);
            return true;
        }


        /// <summary>
        /// The patients in any of the categories, each category ID a parameter.
        /// </summary>
        private List<int> GetPatientFromCategories(AdvancedSearchData asd)
        {
            SqlCommand command = new SqlCommand();
            List<string> parameterNames = new List<string>();

            // Adds one parameter per category ID. For example, {3, 7} gives "IN (@CategoryID0,
            // @CategoryID1)" with values 3 and 7, so the IDs never enter the SQL text. DISTINCT
            // returns a patient once even when that patient is in several listed categories.
            // Callers reach this only with a non-empty array.
            for (int i = 0; i < asd.CategoryIDsForPatients.Length; i++)
            {
                parameterNames.Add("@CategoryID" + i);
                command.Parameters.Add(parameterNames[i], SqlDbType.Int).Value = asd.CategoryIDsForPatients[i];
            }

            command.CommandText = "SELECT DISTINCT PatientID FROM PatientCategory WHERE CategoryID IN (" + String.Join(", ", parameterNames) + ")";

            return _searchHelper.DoQuery(command, "Categories");
        }

        private List<int> GetPatientsFromOtherDataBasedOnActionUserName(AdvancedSearchData asd)
        {
            // Finds patients with other-information rows whose session's last action has a type
            // from 1 to 10, is named Other Indication or Own Journal Note, and was made by exactly
            // this user name (equality, not prefix).
            string queryDefaultSchema = " SELECT DISTINCT OT.PatientID" +
                        " FROM [NOAHDatabaseName].dbo.GUInformation G" +
                        " INNER JOIN [NOAHDatabaseName].dbo.OtherInformation OT ON G.PatientID = OT.PatientID" +
                        " INNER  JOIN [NOAHDatabaseName].dbo.Session S ON OT.PatientID = S.PatientID AND OT.SessionTimestamp = S.Timestamp" +
                        " INNER JOIN [NOAHDatabaseName].dbo.LastAction LA ON S.ActionID = LA.ActionID" +
                        " INNER JOIN [NOAHDatabaseName].dbo.Action A ON S.ActionID = A.Id" +
                        " WHERE (LA.LastActionType BETWEEN 1 AND 10) AND (A.ActionName = 'Other Indication' OR A.ActionName = 'Own Journal Note')" +
                        " AND LA.UserName = @ActionUserName";

            SqlCommand command = new SqlCommand();
            command.Parameters.Add("@ActionUserName", SqlDbType.NVarChar, 100).Value = asd.ActionUserName;

            // No identifiers means no database to search, so null is returned and Search reports
            // failure.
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

            // Every identifier sets bit 1. Any identifier other than 01 makes it a hospital search,
            // wherever it stands in the list.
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

            // Every identifier sets bit 1, so databasesSearch is 1 after the loop and the branch
            // depends only on hospitalContext. For example, {1} takes the GDT query, while {1, 10}
            // or {11} take the hospital query. The literal 01 is just the integer 1.
            if (databasesSearch == 1 && !hospitalContext) /////GDT
            {
                // Removes every occurrence of "Database" from the query text, including the one
                // inside [NOAHDatabaseName]. The DatabaseID = 1 filter is appended after the
                // Replace, so it stays intact.
                command.CommandText = queryDefaultSchema.Replace("Database", "") + " AND DatabaseID = 1";
                return _searchHelper.DoQuery(command, "Other data - only GDT");
            }
            else 
            {
                // The manager's schema object turns the query into the text run for the hospital
                // case via ModifyQueryForViews.
                command.CommandText = _searchHelper.DatabaseManager.DatabaseSchema.ModifyQueryForViews(queryDefaultSchema);
                return _searchHelper.DoQuery(command, "Other data - GDT and H");
            }
        }

        private List<int> GetPatientsFromOtherDataBasedOnPatientUserName(AdvancedSearchData asd)
        {
            // The common table expression finds, for each patient, the latest session timestamp
            // whose session has ActionType 5 and last action type 1 by exactly this user. The main
            // query returns patients whose other-information row belongs to that very session.
            string queryDefaultSchema = " WITH PatienForIndication " +
                                        " AS (" +
                                        " SELECT A.PatientID, MAX(A.Timestamp) AS PatientIndicationTimestamp" +
                                        " FROM [NOAHDatabaseName].dbo.Session A" +
                                        " INNER JOIN [NOAHDatabaseName].dbo.LastAction LA ON LA.ActionID = A.ActionID" +
                                        " INNER JOIN [NOAHDatabaseName].dbo.GUInformation GU ON GU.PatientID = A.PatientID" +
                                        " WHERE (A.ActionType = 5) AND (LA.LastActionType = 1) AND LA.UserName = @PatientUserName" +
                                        " GROUP BY A.PatientID" +
                                        " )" +
                                        " SELECT DISTINCT OT.PatientID" +
                                        " FROM [NOAHDatabaseName].dbo.GUInformation G" +
                                        " INNER JOIN [NOAHDatabaseName].dbo.OtherInformation OT ON G.PatientID = OT.PatientID" +
                                        " INNER  JOIN [NOAHDatabaseName].dbo.Session S ON OT.PatientID = S.PatientID AND OT.SessionTimestamp = S.Timestamp" +
                                        " INNER JOIN PatienForIndication PFI ON S.PatientID = PFI.PatientID AND S.Timestamp = PFI.PatientIndicationTimestamp";



            SqlCommand command = new SqlCommand();
            command.Parameters.Add("@PatientUserName", SqlDbType.NVarChar, 100).Value = asd.PatientUserName;

            // With no identifiers, null is returned and Search reports failure.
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

            // Uses the same identifier rule as the action-user search, but the GDT query gets no
            // DatabaseID filter.
            if (databasesSearch == 1 && !hospitalContext) /////GDT
            {
                command.CommandText = queryDefaultSchema.Replace("Database", "");
                return _searchHelper.DoQuery(command, "Other data - only GDT");
            }
            else 
            {
                command.CommandText = _searchHelper.DatabaseManager.DatabaseSchema.ModifyQueryForViews(queryDefaultSchema);
                return _searchHelper.DoQuery(command, "Other data - GDT and H");
            }
        }

        #endregion Methods
    }
}
