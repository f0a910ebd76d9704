-- 1 when the shift's start time has passed today and no SMS of the template and shift waits for a later triggering time; else 0.
SELECT COUNT(*) FROM Shift s
WHERE s.Shift_Id = @ShiftID AND s.StartTime <= time('now', 'localtime')
    AND NOT EXISTS (SELECT 1 FROM SMSLog l JOIN SMSTemplate t ON t.TemplateID = l.TemplateID
        WHERE t.TemplateName = @TemplateName AND l.ShiftID = s.Shift_Id AND l.NextTriggeringTime > datetime('now', 'localtime'));
