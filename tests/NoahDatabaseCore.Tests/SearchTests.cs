/*
 * Checks the search and read methods of MSSQL2000DataManager against the fixed rows that
 * StandInFixture writes, asserting one expected patient ID list per query. xUnit creates the
 * fixture once for the class and hands it to the constructor of each test instance. Every test
 * therefore reads the same unchanged database through its own manager. Where the manager's order
 * is not part of the expectation, results are sorted with OrderBy before comparing. A null result
 * marks a query rejected for lack of a required setting; an empty list marks one that matched
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NOAHDatabaseCore;
using NoahSystemCS_SharedLib;
using Xunit;

namespace NoahDatabaseCore.Tests
{
    /// <summary>
    /// Each job through the public start of MSSQL2000DataManager, on the rows of StandInFixture.
    /// </summary>
    public class SearchTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// Gdt holds 1, the GUInformation value the fixture gives patients 1 and 2 (patient 3 has
        /// 10). The ByUserNames expectations show Gdt narrowing to those rows while Hospital admits
        /// all of them.
        /// </summary>
        private static readonly int[] Gdt = { 1 };
        private static readonly int[] Hospital = { 10 };
        private readonly MSSQL2000DataManager _manager;

        public SearchTests(StandInFixture fixture)
        {
            _manager = new MSSQL2000DataManager(fixture.ConnectionString);
        }

        [Fact]
        public void SearchPatients_FindsByLastNamePrefix()
        {
            // Smith, Smithers and Smithy all start with Smith, but Smithy is patient 0, which the
            // manager drops, and Jones never matches, leaving 1 and 2.
            Assert.Equal(new[] { 1, 2 }, _manager.SearchPatients(new AdvancedSearchData { PatientLastName = "Smith", SearchInDatabaseIdentifiers = Gdt }));
        }

        [Fact]
        public void SearchPatients_JoinsEveryCriterionWithAnd()
        {
            // Adding sex 1 removes Anna (sex 0) and keeps Bert; Zed also has sex 1 but is ID 0.
            Assert.Equal(new[] { 2 }, _manager.SearchPatients(new AdvancedSearchData { PatientLastName = "Smith", PatientSex = 1, SearchInDatabaseIdentifiers = Gdt }));
            // First name A, user name prefix an and a one-year birthday range containing Anna's
            // each match only patient 1.
            Assert.Equal(new[] { 1 }, _manager.SearchPatients(new AdvancedSearchData
            {
                PatientFirstName = "A",
                UserName = "an",
                PatientBirthDayMin = "1980-01-01 00:00:00.000",
                PatientBirthDayMax = "1980-12-31 00:00:00.000",
                SearchInDatabaseIdentifiers = Gdt
            }));
            // Both Smiths were born after this maximum, so under AND the name criterion alone is
            // not enough and nothing remains.
            Assert.Empty(_manager.SearchPatients(new AdvancedSearchData { PatientLastName = "Smith", PatientBirthDayMax = "1970-01-01 00:00:00.000", SearchInDatabaseIdentifiers = Gdt }));
        }

        [Fact]
        public void SearchPatients_HospitalContextAndMissingDatabaseIdentifiers()
        {
            // With Hospital the same two patients come back; with no database identifiers at all
            // the manager returns null rather than an empty list.
            Assert.Equal(new[] { 1, 2 }, _manager.SearchPatients(new AdvancedSearchData { PatientLastName = "Smith", SearchInDatabaseIdentifiers = Hospital }));
            Assert.Null(_manager.SearchPatients(new AdvancedSearchData { PatientLastName = "Smith" }));
        }

        [Fact]
        public void SearchSessions_IntervalStartsAtTheStartDatesMidnight()
        {
            // Action 4 (patient 1) is stamped at midnight of the start day, hours before the 15:00
            // start time, so it is found only because the interval begins at that midnight; action
            // 5 (patient 3) lies inside and action 6 (patient 2) lies after the end day.
            AdvancedSearchData asd = new AdvancedSearchData
            {
                LastAction = LastActionType.JournalAction,
                StartDateAndTime = new DateTime(2024, 2, 5, 15, 0, 0),
                EndDateAndTime = new DateTime(2024, 2, 29)
            };

            Assert.Equal(new[] { 1, 3 }, _manager.SearchSessions(asd).OrderBy(id => id));
        }

        [Fact]
        public void SearchSessions_ByUserAndWithoutLastAction()
        {
            AdvancedSearchData asd = new AdvancedSearchData { UserName = "doc1", StartDateAndTime = new DateTime(2024, 1, 1), EndDateAndTime = new DateTime(2024, 12, 31) };
            // Without a LastAction the manager answers null even though user and interval are set.
            Assert.Null(_manager.SearchSessions(asd));

            asd.LastAction = LastActionType.JournalAction;
            // Only doc1's journal actions 4 and 6, on patients 1 and 2, count; doc1's other
            // indication 8 on patient 3 does not.
            Assert.Equal(new[] { 1, 2 }, _manager.SearchSessions(asd).OrderBy(id => id));
        }

        [Fact]
        public void SearchOtherData_FindsByCompanyPrefix()
        {
            // Ac matches the Acme rows of patients 1 and 2; the other-indication rows with a null
            // company match nothing.
            Assert.Equal(new[] { 1, 2 }, _manager.SearchOtherData(new AdvancedSearchData { CompanyName = "Ac" }).OrderBy(id => id));
        }

        [Fact]
        public void SearchOtherData_CriteriaNarrowByIntersection()
        {
            // Categories 7 hold 1 and 3, Acme 1 and 2, Dr. Who 1 and 3; a blank field does not filter.
            Assert.Equal(new[] { 1 }, _manager.SearchOtherData(new AdvancedSearchData { CategoryIDsForPatients = new[] { 7 }, CompanyName = "Acme", DoctorName = "Dr. W", NurseName = " " }));
            // PUK-3 belongs only to patient 3, and both is a prefix of patient 3's "both ears", so
            // the intersection is patient 3.
            Assert.Equal(new[] { 3 }, _manager.SearchOtherData(new AdvancedSearchData { PUK = "PUK-3", OtherInfo = "both" }));
            // An empty partial result ends the search with an empty list.
            Assert.Empty(_manager.SearchOtherData(new AdvancedSearchData { CompanyName = "Zzz", DoctorName = "Dr. Who" }));
        }

        [Fact]
        public void SearchOtherData_ByUserNames()
        {
            // Only the action user's DatabaseID 1 rows count in GDT; the hospital takes all.
            Assert.Equal(new[] { 1 }, _manager.SearchOtherData(new AdvancedSearchData { ActionUserName = "doc1", SearchInDatabaseIdentifiers = Gdt }));
            // Under Hospital, patient 3 (GUInformation value 10) is kept as well. doc1's journal
            // action 6 on patient 2 is absent from the result, so only other-indication rows 7 and
            // 8 feed this criterion.
            Assert.Equal(new[] { 1, 3 }, _manager.SearchOtherData(new AdvancedSearchData { ActionUserName = "doc1", SearchInDatabaseIdentifiers = Hospital }).OrderBy(id => id));
            // bert is the user name on patient 2's own patient-indication row.
            Assert.Equal(new[] { 2 }, _manager.SearchOtherData(new AdvancedSearchData { PatientUserName = "bert", SearchInDatabaseIdentifiers = Hospital }));
            // As with SearchPatients, leaving out the database identifiers gives null.
            Assert.Null(_manager.SearchOtherData(new AdvancedSearchData { ActionUserName = "doc1" }));
        }

        [Fact]
        public void SearchCategories_FindsPatientsInAnyCategory()
        {
            // Category 7 holds patients 1 and 3 and no patient is in 9, so matching any category
            // keeps 1 and 3 and leaves out patient 2 (category 8).
            Assert.Equal(new[] { 1, 3 }, _manager.SearchCategories(new AdvancedSearchData { CategoryIDsForPatients = new[] { 7, 9 } }).OrderBy(id => id));
        }

        [Fact]
        public void GetJournalActions_GroupsActionsPerPatient()
        {
            List<Tuple<Noah4Patient, List<Noah4Action>>> journal = _manager.GetJournalActions();

            // Patients come in ascending ID order. Patient 1's list holds journal action 4 and
            // other indication 7 but not its patient indication 1. ActionType mirrors the
            // fixture's LastActionType, and Timestamp comes from the session row, where action 4
            // was stamped at midnight.
            Assert.Equal(new[] { 1, 2, 3 }, journal.Select(p => p.Item1.PatientID));
            Assert.Equal(new[] { 4, 7 }, journal[0].Item2.Select(a => a.ActionID));
            Assert.Equal(new[] { 2, 3 }, journal[0].Item2.Select(a => a.ActionType));
            Assert.Equal(new DateTime(2024, 2, 5), journal[0].Item2[0].Timestamp);
        }

        [Fact]
        public void GetActionData_ReadsBothBlobsAndNullsForAnUnknownAction()
        {
            byte[] publicBlob, privateBlob;

            // Action 4 is the only action whose blobs the fixture fills; ID 99 has no Action row,
            // so both out parameters come back null.
            _manager.GetActionData(4, out publicBlob, out privateBlob);
            Assert.Equal(new byte[] { 1, 2, 3 }, publicBlob);
            Assert.Equal(new byte[] { 9, 8 }, privateBlob);

            _manager.GetActionData(99, out publicBlob, out privateBlob);
            Assert.Null(publicBlob);
            Assert.Null(privateBlob);
        }
    }
}
