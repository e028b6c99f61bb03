-- Sample rows for the SQL Server stand-in and the example: three patients with their patient
-- indications, journal actions (one with blobs, written as SQLite's X'..' literals), other
-- information and categories.
INSERT INTO Action (Id, ActionName, NodeData, NodeDataFromNode) VALUES
 (1, 'Patient Indication', NULL, NULL), (2, 'Patient Indication', NULL, NULL), (3, 'Patient Indication', NULL, NULL),
 (4, 'Journal Action', X'0102', X'0A0B'), (5, 'Journal Action', NULL, NULL), (6, 'Journal Action', NULL, NULL);
INSERT INTO LastAction (ActionID, LastActionType, UserType, UserName, FirstName, LastName, Birthday, Sex) VALUES
 (1, 1, 'Patient', 'anna', 'Anna', 'Smith', '1980-05-01 00:00:00.000', 0),
 (2, 1, 'Patient', 'bert', 'Bert', 'Smithers', '1975-02-02 00:00:00.000', 1),
 (3, 1, 'Patient', 'carl', 'Carl', 'Jones', '1990-03-03 00:00:00.000', 1),
 (4, 2, 'User', 'doc1', NULL, NULL, NULL, NULL), (5, 2, 'User', 'doc1', NULL, NULL, NULL, NULL),
 (6, 2, 'User', 'doc2', NULL, NULL, NULL, NULL);
INSERT INTO Session (PatientID, Timestamp, ActionID, ActionType) VALUES
 (1, '2024-01-10 09:00:00.000', 1, 5), (2, '2024-01-11 09:00:00.000', 2, 5), (3, '2024-01-12 09:00:00.000', 3, 5),
 (1, '2024-02-05 10:00:00.000', 4, 2), (3, '2024-02-20 10:00:00.000', 5, 2), (2, '2024-03-05 10:00:00.000', 6, 2);
INSERT INTO Patient (PatientID, Birthday, SessionTimestamp) VALUES
 (1, '1980-05-01 00:00:00.000', '2024-01-10 09:00:00.000'), (2, '1975-02-02 00:00:00.000', '2024-01-11 09:00:00.000'),
 (3, '1990-03-03 00:00:00.000', '2024-01-12 09:00:00.000');
INSERT INTO GUInformation (PatientID, NOAHGUID, DatabaseID) VALUES (1, 'PUK-1', 1), (2, 'PUK-2', 1), (3, 'PUK-3', 10);
INSERT INTO OtherInformation (PatientID, SessionTimestamp, CompanyData, CompanyAgentName, DoctorName, NurseName, PatientNumber, OtherData) VALUES
 (1, '2024-01-10 09:00:00.000', 'Acme', 'Agent A', 'Dr. Who', 'Nurse N', 'P-001', 'left ear'),
 (2, '2024-01-11 09:00:00.000', 'Acme', 'Agent B', 'Dr. No', 'Nurse M', 'P-002', 'right ear'),
 (3, '2024-01-12 09:00:00.000', 'Bolt', 'Agent A', 'Dr. Who', 'Nurse N', 'P-003', 'both ears');
INSERT INTO PatientCategory (PatientID, CategoryID) VALUES (1, 7), (2, 8), (3, 7);
GO
