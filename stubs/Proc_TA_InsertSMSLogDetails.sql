INSERT INTO SMSLog VALUES (@TemplateID, @Receivers, @ExceptionEmployees, @Status, @Message, @ShiftID, @StatusMessage, @NextTriggeringTime);
