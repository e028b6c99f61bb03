namespace NOAHDatabaseCore
{
    /// <summary>
    /// The SQL texts and procedure names of the database core.
    /// </summary>
    public static class Qry
    {
        /// <summary>
        /// Patient ID, action ID, last action type and timestamp of every session whose last action
        /// has one of the types @p0, @p1 and @p2, ordered by patient.
        /// </summary>
        public const string COMMANDSEARCHJOURNALACTIONS =
            "SELECT S.PatientID, S.ActionID, LA.LastActionType, S.Timestamp FROM Session S" +
            " INNER JOIN LastAction LA ON S.ActionID = LA.ActionID" +
            " WHERE LA.LastActionType IN (@p0, @p1, @p2) ORDER BY S.PatientID, S.Timestamp";

        /// <summary>
        /// The public and private blobs of the action @Id.
        /// </summary>
        public const string COMMANDGETNODEDATAFORACTION = "SELECT NodeDataFromNode, NodeData FROM Action WHERE Id = @Id";

        public const string GETPATIENTSWITHACTIONSINDATEINTERVAL = "GetPatientsWithActionsInDateInterval";
        public const string GETPATIENTSWITHACTIONSINDATEINTERVALBYUSER = "GetPatientsWithActionsInDateIntervalByUser";

        /// <summary>
        /// Conditions for the "[$Action$]" marker of a session query.
        /// </summary>
        public const string COMMANDSEARCHSESSIONSWITHOUTCOMMENT = "S.ActionType = @ActionType";
        public const string COMMANDSEARCHSESSIONSWITHOUTCOMMENTBYUSER = "S.ActionType = @ActionType AND LA.UserName = @UserName";
    }
}
