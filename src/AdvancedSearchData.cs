using System;

namespace NoahSystemCS_SharedLib
{
    /// <summary>
    /// The criteria of an advanced patient search; a blank or unset member does not filter.
    /// </summary>
    public class AdvancedSearchData
    {
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// "0001-01-01 00:00:00.000" marks an unset bound.
        /// </summary>
        public string PatientBirthDayMin { get; set; } = "0001-01-01 00:00:00.000";
        public string PatientBirthDayMax { get; set; } = "0001-01-01 00:00:00.000";

        /// <summary>
        /// -1 means any sex.
        /// </summary>
        public int PatientSex { get; set; } = -1;

        /// <summary>
        /// 1 is the GDT database; 10 and 11 are the hospital context.
        /// </summary>
        public int[] SearchInDatabaseIdentifiers { get; set; }

        public LastActionType? LastAction { get; set; }
        public DateTime StartDateAndTime { get; set; }
        public DateTime EndDateAndTime { get; set; }

        public int[] CategoryIDsForPatients { get; set; }
        public string CompanyName { get; set; }
        public string CompanyAgentName { get; set; }
        public string DoctorName { get; set; }
        public string NurseName { get; set; }
        public string PatientNumber { get; set; }
        public string PUK { get; set; }
        public string OtherInfo { get; set; }
        public string ActionUserName { get; set; }
        public string PatientUserName { get; set; }
    }

    /// <summary>
    /// The LastActionType column of LastAction; 1 is the patient indication.
    /// </summary>
    public enum LastActionType
    {
        JournalAction = 2,
        OtherIndication = 3,
        OwnJournalNote = 4
    }

    public class Noah4Patient
    {
        public int PatientID { get; set; }
    }

    public class Noah4Action
    {
        public int ActionID { get; set; }
        public int ActionType { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
