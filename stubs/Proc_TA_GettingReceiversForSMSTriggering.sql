-- The shift's employees with a mobile number; ExceptionEmployees names those left out for want of one.
SELECT e.EmployeeName AS Receivers, e.MobileNo AS MobNo, e.EmployeeID AS ReceiversID,
    (SELECT group_concat(x.EmployeeName, ',') FROM Employee x WHERE x.Shift_Id = s.Shift_Id AND IFNULL(x.MobileNo, '') = '') AS ExceptionEmployees,
    date('now', 'localtime', '+1 day') || ' ' || s.StartTime AS NextTriggeringTime, e.ContinuousDays
FROM Employee e JOIN Shift s ON s.Shift_Id = e.Shift_Id
WHERE s.Shift_Id = @ShiftID AND IFNULL(e.MobileNo, '') <> '';
