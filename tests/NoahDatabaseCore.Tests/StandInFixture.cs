/*
 * Starts an in-process Server loaded with Schema.sql and fills it once, over a single connection,
 * with the rows that SearchTests queries. Session writes the Session, Action and LastAction rows
 * that make up one action, and Insert binds each value by position. Direct inserts add the
 * Patient, GUInformation, OtherInformation and PatientCategory rows. The action blobs are written
 * last with an UPDATE, because Session inserts every Action with null blobs. ConnectionString is
 * the only state the tests use, and Dispose stops the server once xUnit is done with the class.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;

namespace NoahDatabaseCore.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in process with src/Schema.sql and writes the rows that the
    /// tests search: three patients with their indications, journal actions, other indications,
    /// other information and categories.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        private readonly Server _server;

        public StandInFixture()
        {
            // Port 0 is passed in, and the connection string uses the Port the server reports, so
            // the address is read back rather than fixed.
            _server = new Server(0, Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
            ConnectionString = "Data Source=127.0.0.1," + _server.Port + ";Initial Catalog=Noah;User ID=sa;Password=any;Encrypt=false";

            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                // Patient indications (LastActionType 1), journal actions (2), other indications (3).
                Session(connection, 1, 1, new DateTime(2024, 1, 10, 9, 0, 0), 1, "Patient Indication", "anna", "Anna", "Smith", new DateTime(1980, 5, 1), 0);
                Session(connection, 2, 2, new DateTime(2024, 1, 11, 9, 0, 0), 1, "Patient Indication", "bert", "Bert", "Smithers", new DateTime(1975, 2, 2), 1);
                Session(connection, 3, 3, new DateTime(2024, 1, 12, 9, 0, 0), 1, "Patient Indication", "carl", "Carl", "Jones", new DateTime(1990, 3, 3), 1);
                // PatientSearch keeps only IDs above 0.
                Session(connection, 0, 9, new DateTime(2024, 1, 13, 9, 0, 0), 1, "Patient Indication", "zed", "Zed", "Smithy", new DateTime(1985, 4, 4), 1);
                // Action 4 is stamped at exactly midnight so that SearchSessions can show its
                // interval starting at the start day's midnight.
                Session(connection, 1, 4, new DateTime(2024, 2, 5), 2, "Journal Action", "doc1");
                Session(connection, 3, 5, new DateTime(2024, 2, 20, 10, 0, 0), 2, "Journal Action", "doc2");
                Session(connection, 2, 6, new DateTime(2024, 3, 5, 10, 0, 0), 2, "Journal Action", "doc1");
                // These two doc1 other indications give SearchOtherData its action-user rows for
                // patients 1 and 3.
                Session(connection, 1, 7, new DateTime(2024, 4, 1), 3, "Other Indication", "doc1");
                Session(connection, 3, 8, new DateTime(2024, 4, 2), 3, "Other Indication", "doc1");

                // Each Patient row repeats the birthday and the timestamp of that patient's
                // indication session; patient 0 is written too, so searches can show it being
                // excluded.
                Insert(connection, "Patient", 1, new DateTime(1980, 5, 1), new DateTime(2024, 1, 10, 9, 0, 0));
                Insert(connection, "Patient", 2, new DateTime(1975, 2, 2), new DateTime(2024, 1, 11, 9, 0, 0));
                Insert(connection, "Patient", 3, new DateTime(1990, 3, 3), new DateTime(2024, 1, 12, 9, 0, 0));
                Insert(connection, "Patient", 0, new DateTime(1985, 4, 4), new DateTime(2024, 1, 13, 9, 0, 0));
                // The third value is 1 for patients 1 and 2 and 10 for patient 3, matching the Gdt
                // and Hospital identifier sets in SearchTests.
                Insert(connection, "GUInformation", 1, "PUK-1", 1);
                Insert(connection, "GUInformation", 2, "PUK-2", 1);
                Insert(connection, "GUInformation", 3, "PUK-3", 10);
                Insert(connection, "OtherInformation", 1, new DateTime(2024, 1, 10, 9, 0, 0), "Acme", "Agent A", "Dr. Who", "Nurse N", "P-001", "left ear");
                Insert(connection, "OtherInformation", 2, new DateTime(2024, 1, 11, 9, 0, 0), "Acme", "Agent B", "Dr. No", "Nurse M", "P-002", "right ear");
                Insert(connection, "OtherInformation", 3, new DateTime(2024, 1, 12, 9, 0, 0), "Bolt", "Agent A", "Dr. Who", "Nurse N", "P-003", "both ears");
                // These rows belong to the other-indication sessions of patients 1 and 3, at the
                // same timestamps, with every text field null.
                Insert(connection, "OtherInformation", 1, new DateTime(2024, 4, 1), null, null, null, null, null, null);
                Insert(connection, "OtherInformation", 3, new DateTime(2024, 4, 2), null, null, null, null, null, null);
                // No patient is placed in category 9, which SearchCategories passes alongside 7.
                Insert(connection, "PatientCategory", 1, 7);
                Insert(connection, "PatientCategory", 2, 8);
                Insert(connection, "PatientCategory", 3, 7);

                // This runs after Session has inserted action 4 with null blobs; no other action
                // receives data.
                SqlCommand blobs = new SqlCommand("UPDATE Action SET NodeDataFromNode = @public, NodeData = @private WHERE Id = 4", connection);
                blobs.Parameters.AddWithValue("@public", new byte[] { 1, 2, 3 });
                blobs.Parameters.AddWithValue("@private", new byte[] { 9, 8 });
                blobs.ExecuteNonQuery();
            }
        }

        public string ConnectionString { get; }

        public void Dispose()
        {
            // xUnit calls Dispose once after the last test of the class, which stops the server
            // and ends all connections to it.
            _server.Dispose();
        }

        private static void Session(SqlConnection connection, int patientID, int actionID, DateTime timestamp, int lastActionType, string actionName,
            string userName, string firstName = null, string lastName = null, DateTime? birthday = null, int? sex = null)
        {
            // The fourth Session value is 5 for type 1 and 2 otherwise. LastAction gets "Patient"
            // for type 1 and "User" otherwise, and its name, birthday and sex columns stay null
            // unless passed.
            Insert(connection, "Session", patientID, timestamp, actionID, lastActionType == 1 ? 5 : 2);
            // Both blob columns start null here; only the later UPDATE fills them.
            Insert(connection, "Action", actionID, actionName, null, null);
            Insert(connection, "LastAction", actionID, lastActionType, lastActionType == 1 ? "Patient" : "User", userName, firstName, lastName, birthday, sex);
        }

        /// <summary>
        /// Inserts one row, its values bound as parameters in the order of the table's columns.
        /// </summary>
        private static void Insert(SqlConnection connection, string table, params object[] values)
        {
            // With no column list, the values must follow the table's column order in Schema.sql
            // exactly; for example, Insert(c, "PatientCategory", 1, 7) becomes INSERT INTO
            // PatientCategory VALUES (@p0, @p1).
            SqlCommand command = new SqlCommand("INSERT INTO " + table + " VALUES (", connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.CommandText += (i > 0 ? ", @p" : "@p") + i;
                // SqlClient treats a parameter whose Value is null as not supplied, so a null is
                // replaced with DBNull.Value to store SQL NULL.
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            command.CommandText += ")";
            command.ExecuteNonQuery();
        }
    }
}
