/*
 * Finds patients with actions of a chosen last-action type inside a date range, optionally limited
 * to one user. Search calls GetPatientsFromSessionsData, which picks one of two stored procedures
 * depending on whether a user name is set. Each procedure method builds its parameters and asks
 * Utilities for an action type. If one is found, it swaps a placeholder in the command text for a
 * fragment from Qry and rebuilds the parameters. The resulting ID list is stacked and reduced
 * through SearchHelper as in the other filters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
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
    ///     Session filter.
    ///     (Session must be between a minimum date and maximum date).
    /// </summary>
    internal class SessionSearch
    {
        private readonly List<List<int>> _multiResultList;
        private readonly SearchHelper _searchHelper;

        public SessionSearch(MSSQL2000DataManager mgr)
        {
            _multiResultList = new List<List<int>>();
            _searchHelper = new SearchHelper(mgr);
        }

        #region Methods

        /// <summary>
        /// 	Search all
        /// </summary>
        /// <param name="asd"></param>
        /// <param name="finalResultList">The final result list.</param>
        /// <returns>System.Boolean.</returns>
        internal bool Search(AdvancedSearchData asd, ref List<int> finalResultList)
        {
            if (asd == null)
                return true;

            List<int> result = GetPatientsFromSessionsData(asd);

            if (result == null)
                return false;

            // An empty result gives an empty final list. Otherwise the stacked list, intersected
            // with any lists left by earlier calls on this instance, becomes the result.
            if (!_searchHelper.ContinueSearch(result, _multiResultList))
            {
                finalResultList = new List<int>();
                return true;
            }

            finalResultList = _searchHelper.ReduceMultiResultList(_multiResultList);
            return true;
        }



        private List<int> GetPatientsFromSessionsData(AdvancedSearchData asd)
        {
            // Without a last-action type there is nothing to search, so null is returned and
            // Search reports failure.
            if (asd.LastAction != null)
            {
                // we start the timestamp from midnight
                var startDate = new DateTime(asd.StartDateAndTime.Year, asd.StartDateAndTime.Month, asd.StartDateAndTime.Day, 0, 0, 0, 0);

                if (string.IsNullOrEmpty(asd.UserName))
                    return GetPatientsWithActionsInDateInterval(asd.LastAction, startDate, asd.EndDateAndTime);

                return GetPatientsWithActionsInDateIntervalByUser(asd.UserName, asd.LastAction, startDate, asd.EndDateAndTime);
            }
            return null;
        }

        private List<int> GetPatientsWithActionsInDateIntervalByUser(string userName, LastActionType? lat,
            DateTime minDate, DateTime maxDate)
        {
            SqlCommand command = new SqlCommand();

            command.CommandType = CommandType.StoredProcedure;

            // Parameter names must match this procedure: @UserName and @LastActionType, where the
            // other procedure takes @LAT.
            command.Parameters.Add("@UserName", SqlDbType.NVarChar).Value = userName;
            command.Parameters.Add("@LastActionType", SqlDbType.Int).Value = lat;
            command.Parameters.Add("@MinDate", SqlDbType.DateTime).Value = minDate;
            command.Parameters.Add("@MaxDate", SqlDbType.DateTime).Value = maxDate;

            command.CommandText = Qry.GETPATIENTSWITHACTIONSINDATEINTERVALBYUSER;


            // Modified query for textFilter (Action)
            int actionType = Utilities.GetComboDataFromStringKey<int>(command, "ActionType", "ActionByUID", "0");

            if (actionType > 0)
            {
                // The quoted "[$Action$]" placeholder is replaced by a fragment that filters by
                // user only when a user name is given.
                if (string.IsNullOrEmpty(userName))
                    command.CommandText = command.CommandText.Replace("\"[$Action$]\"", Qry.COMMANDSEARCHSESSIONSWITHOUTCOMMENT);
                else
                    command.CommandText = command.CommandText.Replace("\"[$Action$]\"", Qry.COMMANDSEARCHSESSIONSWITHOUTCOMMENTBYUSER);

                // Clearing and re-adding keeps the values set above and adds @ActionType, which is
                // sent as text rather than as an int.
                command.Parameters.Clear();
                command.Parameters.Add("@UserName", SqlDbType.NVarChar).Value = userName;
                command.Parameters.Add("@ActionType", SqlDbType.NVarChar).Value = actionType.ToString();
                command.Parameters.Add("@LastActionType", SqlDbType.Int).Value = lat;
                command.Parameters.Add("@MinDate", SqlDbType.DateTime).Value = minDate;
                command.Parameters.Add("@MaxDate", SqlDbType.DateTime).Value = maxDate;
            }

            return (_searchHelper.DoQuery(command, "Session data"));
        }

        private List<int> GetPatientsWithActionsInDateInterval(LastActionType? lat, DateTime minDate, DateTime maxDate)
        {
            SqlCommand command = new SqlCommand();

            command.CommandType = CommandType.StoredProcedure;

            // This procedure takes the last-action type as @LAT.
            command.Parameters.Add("@LAT", SqlDbType.Int).Value = lat;
            command.Parameters.Add("@MinDate", SqlDbType.DateTime).Value = minDate;
            command.Parameters.Add("@MaxDate", SqlDbType.DateTime).Value = maxDate;

            command.CommandText = Qry.GETPATIENTSWITHACTIONSINDATEINTERVAL;

            // Modified query for textFilter (Action)
            int actionType = Utilities.GetComboDataFromStringKey<int>(command, "ActionType", "ActionByUID", "0");

            if (actionType > 0)
            {
                // Makes the same placeholder swap as the user variant, always with the fragment
                // that has no user filter.
                command.CommandText = command.CommandText.Replace("\"[$Action$]\"", Qry.COMMANDSEARCHSESSIONSWITHOUTCOMMENT);

                command.Parameters.Clear();
                command.Parameters.Add("@ActionType", SqlDbType.NVarChar).Value = actionType.ToString();
                command.Parameters.Add("@LAT", SqlDbType.Int).Value = lat;
                command.Parameters.Add("@MinDate", SqlDbType.DateTime).Value = minDate;
                command.Parameters.Add("@MaxDate", SqlDbType.DateTime).Value = maxDate;
            }

            return (_searchHelper.DoQuery(command, "Session data"));
        }

        #endregion Methods
    }
}
