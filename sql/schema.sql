-- Tables of the controller map that the WCM service reads (TaskMessaging, DatabaseLink).
CREATE TABLE Subsystems (
    SubSystemID int NOT NULL PRIMARY KEY,
    GUID uniqueidentifier NOT NULL
);

CREATE TABLE Controllers (
    ControllerID int NOT NULL PRIMARY KEY,
    GUID uniqueidentifier NOT NULL,
    SubSystemID int NULL REFERENCES Subsystems (SubSystemID),
    ExternalCode nvarchar(50) NULL,
    Visible bit NOT NULL DEFAULT 1,
    Deleted bit NOT NULL DEFAULT 0
);
