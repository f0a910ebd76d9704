SELECT ServiceUrl, DestinationKey, MessageKey FROM SMSGatewayConfiguration;
SELECT TemplateID, TemplateName, SMSTemplate FROM SMSTemplate WHERE IsActive = 1;
