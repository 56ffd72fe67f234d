-- The site's database as DatabaseInteractor uses it (tables Versions, Parameters, Users), in SQLite's dialect,
-- with a small seed. The stand-in SQL Server makes a new database file from it.
CREATE TABLE Versions (VersionID INTEGER PRIMARY KEY, VersionName TEXT, FromVersion TEXT, BuildNbr INTEGER, Variant TEXT);
CREATE TABLE Parameters (Parameter TEXT COLLATE NOCASE PRIMARY KEY, ParameterValue TEXT, ModifiedBy TEXT);
CREATE TABLE Users (UserID INTEGER PRIMARY KEY, UserName TEXT, RecordType TEXT COLLATE NOCASE, UserTypeID INTEGER, ModifiedBy TEXT);

INSERT INTO Versions (VersionName, FromVersion, BuildNbr, Variant) VALUES
    ('11.0', '11.0', 30000000, '11.0.30000000'),
    ('11.2', '11.2', 40000000, '11.2.40000000');

-- LicenseKey in the LicenseKey.Common stand-in's format: base64 of {"IsTeam":false,"AgentsCount":10}
INSERT INTO Parameters (Parameter, ParameterValue) VALUES
    ('SiteID', '1001'),
    ('LicenseKey', 'eyJJc1RlYW0iOmZhbHNlLCJBZ2VudHNDb3VudCI6MTB9'),
    ('UpgradeToken', '6f1c2a8e-3b4d-4e5f-8a9b-0c1d2e3f4a5b');

-- UserTypeID 1: agent, 2: end user, 3: system administrator
INSERT INTO Users (UserName, RecordType, UserTypeID) VALUES
    ('agent.one', 'User', 1),
    ('agent.two', 'User', 1),
    ('end.user', 'User', 2),
    ('Agent template', 'Template', 1),
    ('End user template', 'Template', 2),
    ('sys.admin', 'User', 3);
