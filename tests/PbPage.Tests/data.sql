-- Test data: rights of user1, a bill table and three reports.
DELETE FROM pbReportData;
DELETE FROM bscDataBill;
DELETE FROM bscDataUserFormRight;
DELETE FROM bscDataThisCompanyInfo;
CREATE TABLE IF NOT EXISTS testOrder (sBillNo VARCHAR(20) PRIMARY KEY, sCustomer VARCHAR(50), sPic VARCHAR(100));
DELETE FROM testOrder;
INSERT INTO testOrder VALUES ('1', 'Initech', ''), ('A001', 'Acme', 'orders`a001.png'), ('A002', 'Globex', 'orders`missing.png'), ('A''03', 'O''Hara', '');
INSERT INTO bscDataBill VALUES ('100', 'testOrder', 'sBillNo', 1), ('200', 'testOrder', 'sBillNo', 0);
INSERT INTO bscDataUserFormRight VALUES ('user1', '100', 'fprint'), ('user1', '200', 'fprint'), ('user1', '300', 'fview');
INSERT INTO bscDataThisCompanyInfo VALUES ('Sample Co', 'logo.png');
INSERT INTO pbReportData VALUES
(1, 'REPORT-1',
 'main:select sBillNo, sCustomer from testOrder where sBillNo=''{key}'';select ''{key}'' as sKey, ''{userid}'' as sUser, ''{sCustomer}'' as sCustomer, ''{nothing}'' as sNothing;lines:select sBillNo, sPic from testOrder where {condition} order by sBillNo',
 'lines:sPic', 0, ''),
(2, 'REPORT-2', 'select 1 as n', '', 1, ''),
(3, 'REPORT-3', 'select 1 as n', '', 0, 'spAfterPrint');
