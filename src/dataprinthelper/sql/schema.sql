-- SysBase tables and view read by the report page (MariaDB)
CREATE DATABASE IF NOT EXISTS SysBase CHARACTER SET utf8mb4;
USE SysBase;

-- report definitions
CREATE TABLE IF NOT EXISTS pbReportData (
    iRecNo INT PRIMARY KEY,
    sPbStr LONGTEXT,
    sSql TEXT,
    sImageFields VARCHAR(1000),
    iDataSourceFromList INT,
    sAfterPrintStoredProcedure VARCHAR(200)
);

-- forms and their bill tables
CREATE TABLE IF NOT EXISTS bscDataBill (
    iFormID VARCHAR(50) PRIMARY KEY,
    sTableName VARCHAR(100),
    sFieldKey VARCHAR(100),
    iQuery INT
);

-- users' rights on forms, such as fprint
CREATE TABLE IF NOT EXISTS bscDataUserFormRight (
    sUserID VARCHAR(50),
    iFormID VARCHAR(50),
    sRightName VARCHAR(50),
    PRIMARY KEY (sUserID, iFormID, sRightName)
);

-- this company's info; sLogo is a file under /images/companyLogo/
CREATE TABLE IF NOT EXISTS bscDataThisCompanyInfo (
    sCompanyName VARCHAR(200),
    sLogo VARCHAR(200)
);

CREATE OR REPLACE VIEW vwbscDataThisCompanyInfo AS SELECT * FROM bscDataThisCompanyInfo;
