// Starts the stand-ins of stubs/: SQL Server (TimeCheck) on 127.0.0.1:1433 and the bulk-SMS gateway on 127.0.0.1:8080.
SqlServerStub.Start(AppContext.BaseDirectory);
SmsGatewayStub.Start();
Console.WriteLine("Stand-ins listening: SQL Server on 127.0.0.1:1433, SMS gateway on http://127.0.0.1:8080/httpapi/v1/sendsms");
Thread.Sleep(Timeout.Infinite);
