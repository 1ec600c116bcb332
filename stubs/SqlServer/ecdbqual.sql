-- Sample data for the SQL Server stand-in (stubs/SqlServer): the legacy ecdbqual tables the Resources queries read, in SQLite.
CREATE TABLE tblUsers (
    gidUserGUID TEXT PRIMARY KEY,
    strUser TEXT,
    chrUserPassword TEXT,
    strUserName TEXT,
    intUserGender INTEGER,
    countryStr TEXT,
    CAT TEXT,
    strUserPhone TEXT,
    strUserEmail TEXT,
    strUserFax TEXT,
    strUserAddress TEXT,
    strUserPostalCode TEXT,
    strUserPostalLocal TEXT
);
CREATE TABLE tblUserCertificates (gidUserGUID TEXT, vbiDigitalCertificateObject BLOB);
CREATE TABLE tblUserEntities (gidUserGUID TEXT, gidEntRegGUID TEXT, bitMainUser INTEGER);
CREATE TABLE tblUserRoles (gidUserGUID TEXT, gidEntRegGUID TEXT, lngRoleId INTEGER, lngProductId INTEGER);

INSERT INTO tblUsers VALUES
    ('1B4E28BA-2FA1-11D2-883F-0016D3CCA427', 'mgarcia', 'Sol2011', 'María García', 2, 'ES', '12345', '+34911234567',
     'mgarcia@example.es', '+34911234568', 'Calle Mayor 1', '28013', 'Madrid'),
    ('5F2A9C10-7D3B-4E8A-9B21-3C4D5E6F7A8B', 'jsilva', 'Lisboa#99', 'João Silva', 1, 'PT', NULL, '+351213456789',
     'jsilva@example.pt', NULL, 'Rua Augusta 10', '1100-053', 'Lisboa'),
    ('9C8D7E6F-1A2B-4C3D-8E9F-0A1B2C3D4E5F', 'asmith', 'secret', 'Alex Smith', NULL, NULL, NULL, NULL, NULL, NULL,
     NULL, NULL, NULL);

INSERT INTO tblUserCertificates VALUES
    ('1B4E28BA-2FA1-11D2-883F-0016D3CCA427', X'3082010A02820101'),
    ('1B4E28BA-2FA1-11D2-883F-0016D3CCA427', X'308201223006092A'),
    ('5F2A9C10-7D3B-4E8A-9B21-3C4D5E6F7A8B', X'3082025E02010002');

INSERT INTO tblUserEntities VALUES
    ('1B4E28BA-2FA1-11D2-883F-0016D3CCA427', 'A1000000-0000-0000-0000-000000000001', 1),
    ('1B4E28BA-2FA1-11D2-883F-0016D3CCA427', 'A1000000-0000-0000-0000-000000000002', 0),
    ('5F2A9C10-7D3B-4E8A-9B21-3C4D5E6F7A8B', 'A1000000-0000-0000-0000-000000000002', 1);

INSERT INTO tblUserRoles VALUES
    ('1B4E28BA-2FA1-11D2-883F-0016D3CCA427', 'A1000000-0000-0000-0000-000000000001', 1, 10),
    ('1B4E28BA-2FA1-11D2-883F-0016D3CCA427', 'A1000000-0000-0000-0000-000000000002', 3, 10),
    ('5F2A9C10-7D3B-4E8A-9B21-3C4D5E6F7A8B', 'A1000000-0000-0000-0000-000000000002', 2, 20);
