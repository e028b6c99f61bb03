// Given a connection string, runs a patient search by last name and a session search, and prints
// the patient IDs that they find.
using System;
using NOAHDatabaseCore;
using NoahSystemCS_SharedLib;

MSSQL2000DataManager manager = new MSSQL2000DataManager(args[0]);

AdvancedSearchData byLastName = new AdvancedSearchData { PatientLastName = "Smith", SearchInDatabaseIdentifiers = new[] { 1 } };
Console.WriteLine("Patients whose last name starts with Smith: " + string.Join(", ", manager.SearchPatients(byLastName)));

AdvancedSearchData journalActions = new AdvancedSearchData
{
    LastAction = LastActionType.JournalAction,
    StartDateAndTime = new DateTime(2024, 2, 1),
    EndDateAndTime = new DateTime(2024, 2, 29, 23, 59, 59)
};
Console.WriteLine("Patients with journal actions in February 2024: " + string.Join(", ", manager.SearchSessions(journalActions)));
