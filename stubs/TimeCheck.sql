-- The part of the TimeCheck database that SMSSchedulerConsole calls, in SQLite, with sample rows.
CREATE TABLE SMSGatewayConfiguration (ServiceUrl TEXT, DestinationKey TEXT, MessageKey TEXT);
INSERT INTO SMSGatewayConfiguration VALUES ('http://127.0.0.1:8080/httpapi/v1/sendsms?api-token=API_TOKEN&numbers=to&route=2&message=text&sender=SMSAPP', 'to', 'text');

CREATE TABLE SMSTemplate (TemplateID INTEGER PRIMARY KEY, TemplateName TEXT, SMSTemplate TEXT, IsActive INTEGER);
INSERT INTO SMSTemplate VALUES
    (1, 'Continuous Absence', 'Dear {User Name}, you have been absent for {Count} days as on {Date}.', 1),
    (2, 'Late Coming', 'Dear {User Name}, you came late on {Date}.', 0);

CREATE TABLE Shift (Shift_Id INTEGER PRIMARY KEY, ShiftName TEXT, StartTime TEXT);
INSERT INTO Shift VALUES (1, 'General', '00:00:00'), (2, 'Night', '23:59:59');

CREATE TABLE Employee (EmployeeID INTEGER PRIMARY KEY, EmployeeName TEXT, MobileNo TEXT, Shift_Id INTEGER, ContinuousDays INTEGER);
INSERT INTO Employee VALUES
    (1, 'Ravi', '9876543210', 1, 3),
    (2, 'Anita', '9123456780', 1, 2),
    (3, 'Kumar', NULL, 1, 4),
    (4, 'Meena', '9988776655', 2, 1);

CREATE TABLE SMSLog (TemplateID INTEGER, Receivers TEXT, ExceptionEmployees TEXT, Status INTEGER, Message TEXT, ShiftID INTEGER, StatusMessage TEXT, NextTriggeringTime TEXT);

CREATE TABLE SMSContentReplace (whiteList TEXT);
INSERT INTO SMSContentReplace VALUES ('');
