-- Example data for the SQL Server stand-in: one subsystem, two visible controllers in it, one deleted,
-- and a visible controller in no subsystem.
INSERT INTO Subsystems (SubSystemID, GUID) VALUES (1, '5a0d1c52-8f43-4e0a-9a35-1f7a52d1a001');
INSERT INTO Controllers (ControllerID, GUID, SubSystemID, ExternalCode, Visible, Deleted) VALUES (101, 'c0a80165-0000-4000-8000-000000000101', 1, 'TLC-101', 1, 0);
INSERT INTO Controllers (ControllerID, GUID, SubSystemID, ExternalCode, Visible, Deleted) VALUES (102, 'c0a80165-0000-4000-8000-000000000102', 1, 'TLC-102', 1, 0);
INSERT INTO Controllers (ControllerID, GUID, SubSystemID, ExternalCode, Visible, Deleted) VALUES (103, 'c0a80165-0000-4000-8000-000000000103', 1, 'TLC-103', 1, 1);
INSERT INTO Controllers (ControllerID, GUID, SubSystemID, ExternalCode, Visible, Deleted) VALUES (104, 'c0a80165-0000-4000-8000-000000000104', NULL, 'TLC-104', 1, 0);
