-- Tables that DataManager reads: GetControlValue (tbl_Controls) and IsPermitted (tbl_PermissionsGranted).
CREATE TABLE tbl_Controls (
    ControlID NVARCHAR(50) NOT NULL PRIMARY KEY,
    ControlValue NVARCHAR(255) NULL
);

CREATE TABLE tbl_PermissionsGranted (
    Record_ID INT NOT NULL PRIMARY KEY,
    User_ID NVARCHAR(50) NOT NULL,
    Permission_ID INT NOT NULL,
    Type INT NOT NULL
);
