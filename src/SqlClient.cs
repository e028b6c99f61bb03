using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using NoahSystemCS_SharedLib;

namespace NOAHDatabaseCore
{
    public static class SqlClient
    {
        /// <summary>
        /// Runs the query with the values bound in order as @p0, @p1, ...; its rows of patient ID,
        /// action ID, action type and timestamp, ordered by patient, are grouped per patient.
        /// </summary>
        public static List<Tuple<Noah4Patient, List<Noah4Action>>> GetData(string query, SqlConnection connection, SqlTransaction transaction, params object[] values)
        {
            List<Tuple<Noah4Patient, List<Noah4Action>>> patients = new List<Tuple<Noah4Patient, List<Noah4Action>>>();

            using (SqlCommand command = new SqlCommand(query, connection, transaction))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int patientID = reader.GetInt32(0);
                        if (patients.Count == 0 || patients[patients.Count - 1].Item1.PatientID != patientID)
                            patients.Add(Tuple.Create(new Noah4Patient { PatientID = patientID }, new List<Noah4Action>()));

                        patients[patients.Count - 1].Item2.Add(new Noah4Action { ActionID = reader.GetInt32(1), ActionType = reader.GetInt32(2), Timestamp = reader.GetDateTime(3) });
                    }
                }
            }

            return patients;
        }

        /// <summary>
        /// Fills a data set from the query with the action ID bound as @Id.
        /// </summary>
        public static DataSet Get_Action_NodeData(string query, SqlConnection connection, int id)
        {
            DataSet ds = new DataSet();

            using (SqlCommand command = new SqlCommand(query, connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                new SqlDataAdapter(command).Fill(ds);
            }

            return ds;
        }
    }
}
