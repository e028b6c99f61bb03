/*
 * Runs the patient-ID queries of the advanced search and combines their results.
 * SearchHelper.DoQuery runs a command on the shared data manager, timed by a TaskTimer, and
 * returns patient IDs. ContinueSearch stacks each non-empty ID list, and ReduceMultiResultList
 * then intersects them into one list. SearchHelper also reads journal actions and the two
 * node-data blobs of one action on the manager's connection. TaskTimer starts a stopwatch when
 * built and writes the elapsed milliseconds when disposed, so it wraps a block in a using
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using PRIVEVEX.Noah.CommonUtil;
using NOAHDatabaseCore;
using NoahSystemCS_SharedLib;

namespace NoahDatabaseCore.AdvancedSearch
{
    /// <summary>
    /// One row from the patient demographic query, holding the patient ID and birthday; the search
    /// keeps only the ID.
    /// </summary>
    public class PatientIdBirthDay
    {
        public int id { get; set; }
        public DateTime Birthday { get; set; }
    }

    internal class SearchHelper
    {
        // We reference the database manager to ensure that the search uses the same database connection
        // as the manager previously used to do the search criteria build-up.
        // This is important to ensure that the manager does the search on the correct database.
        private readonly MSSQL2000DataManager _databaseManager;

        internal SearchHelper(MSSQL2000DataManager mgr)
        {
            _databaseManager = mgr;
        }

        internal MSSQL2000DataManager DatabaseManager
        {
            get
            {
                return _databaseManager;
            }
        }


        private string PutInDatabaseAndOwner(string instr)
        {
            return String.Format("[{0}].{1}.{2}", // [dbName].dbOwner.dbProc
                DBHelper.GetConnectionParameter("database"),
                "dbo",
                instr);
        }

        /// <summary>
        /// Casts each returned value to int and passes a predicate that accepts only values of zero
        /// or more. The using block makes the TaskTimer write "taskName took N ms" once the query
        /// returns or throws.
        /// </summary>
        internal List<int> DoQuery(SqlCommand command, string taskName)
        {
            using (new TaskTimer(taskName))
            {
                return _databaseManager.GetListOfThings(command, x => (int)x, d => d >= 0, noProgress: true);
            }
        }

        /// <summary>
        /// An empty list returns false and is not stored, because one empty criterion makes the
        /// intersection empty; callers stop there and skip their remaining queries. A non-empty
        /// list is appended for ReduceMultiResultList.
        /// </summary>
        internal bool ContinueSearch(List<int> latestResultList, List<List<int>> multiResultList)
        {
            if (latestResultList.Count == 0)
                return false;

            multiResultList.Add(latestResultList);

            return true;
        }

        internal List<int> ReduceMultiResultList(List<List<int>> multiResultList)
        {
            if (multiResultList.Count == 0)
                return new List<int>();

            // With only one list, that list object itself is returned, not a copy. For [1,2,3]
            // then [2,3,4] the loop yields [2,3], and a third list [3,5] reduces it to [3].
            List<int> ret = multiResultList.First();

            for (int i = 1; i < multiResultList.Count; i++)
            {
                ret = Intersect(ret, multiResultList[i]);
            }

            return ret;
        }

        private List<int> Intersect(List<int> list1, List<int> list2)
        {
            // Enumerable.Intersect drops duplicates and keeps the order of list1, so [2,2,5] and
            // [5,2] give [2,5].
            IEnumerable<int> commonIDs = list1.Intersect(list2);

            return commonIDs.ToList();
        }

        /// <summary>
        /// Any failure is logged as fatal and yields null, so callers can tell an error from "no
        /// journal actions".
        /// </summary>
        public List<Tuple<Noah4Patient, List<Noah4Action>>> GetJournalActions()
        {
            try
            {
                // Passes JournalAction converted to a string, with OtherIndication and
                // OwnJournalNote as ints.
                return SqlClient.GetData(Qry.COMMANDSEARCHJOURNALACTIONS, 
                    _databaseManager.DBConn, null, Convert.ToString((int)LastActionType.JournalAction), (int)LastActionType.OtherIndication,  (int)LastActionType.OwnJournalNote);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Fatal(ex.Message, ex);
                return null;
            }
        }

        public void GetActionData(int id, out byte[] publicBlob, out byte[] privateBlob)
        {
            // Saved before the try, so the finally block can restore it whatever happens inside.
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;

            try
            {
                // Forces en-US formatting on the calling thread until the method returns.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);

                DataSet ds = SqlClient.Get_Action_NodeData(Qry.COMMANDGETNODEDATAFORACTION, _databaseManager.DBConn, id);

                // Reads only the first row of the first table. The "as byte[]" casts turn a DBNull
                // or non-byte value into null instead of throwing. Both out parameters get a value
                // on every path, null whenever the data is missing or the call fails.
                if (Utilities.CheckDataSetOK(ds))
                {
                    publicBlob = ds.Tables[0].Rows[0]["NodeDataFromNode"] as byte[];
                    privateBlob = ds.Tables[0].Rows[0]["NodeData"] as byte[];
                }
                else
                {
                    publicBlob = null;
                    privateBlob = null;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Fatal(ex.Message, ex);
                publicBlob = null;
                privateBlob = null;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }

    /// <summary>
    /// Measures the span from construction to Dispose. The name defaults to "Unspecified Task" and
    /// the writer defaults to a Debug log entry, so a timer named "Categories" writes a message
    /// such as "Categories took 42 ms".
    /// </summary>
    internal class TaskTimer : IDisposable
    {
        readonly Stopwatch stopwatch;
        readonly string _taskName;
        readonly Action<string> _writer;

        public TaskTimer()
        {
            _taskName = "Unspecified Task";
            _writer = (s) => LogMessage(s);
            this.stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Logs at Debug level under the TaskTimer type and swallows any exception, so timing
        /// output cannot disturb the search.
        /// </summary>
        private static void LogMessage(string message)
        {
            try
            {
                log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

                _logger.Debug(message);
            }
            catch { }
        }

        public TaskTimer(Action<string> writer)
        {
            _taskName = "Unspecified Task";
            this._writer = writer;
            this.stopwatch = Stopwatch.StartNew();
        }

        public TaskTimer(string regionName)
        {
            this._taskName = regionName;

            _writer = (s) => LogMessage(s);

            this.stopwatch = Stopwatch.StartNew();
        }

        public TaskTimer(Action<string> writer, string regionName)
        {
            this._taskName = regionName;
            this._writer = writer;

            this.stopwatch = Stopwatch.StartNew();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            try
            {
                _writer(String.Format("{0} took {1} ms", this._taskName, this.stopwatch.ElapsedMilliseconds));
            }

            // Just in case something goes wrong with timer reporting (console closed etc.) don't break the end-user
            catch { }
        }
    }
}
