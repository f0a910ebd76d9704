SELECT Shift_Id, ShiftName, StartTime FROM Shift;
