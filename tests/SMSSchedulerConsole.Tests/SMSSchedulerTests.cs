using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace SMSSchedulerConsole.Tests
{
    /// <summary>
    /// xUnit builds this fixture once for SMSSchedulerTests, so the listeners on ports 1433 and
    /// 8080 start a single time and serve every test in the class.
    /// </summary>
    public class StandIns
    {
        public StandIns()
        {
            SqlServerStub.Start(AppContext.BaseDirectory);
            SmsGatewayStub.Start();
        }
    }

    // Each test that changes the database does it in a transaction of the stand-in's one SQLite connection, rolled back at its end.
    public class SMSSchedulerTests : IClassFixture<StandIns>
    {
        static readonly string ErrorLogFile = AppDomain.CurrentDomain.BaseDirectory + "\\SMSLog\\SMSLogFile.txt";
        readonly SMSTriggering database = new SMSTriggering();

        DataTable Sql(string batch) => database.GettingDataFromDatabase(batch, "Result");

        /// <summary>
        /// The file is deleted first, so the text returned holds only what this one run logged. An
        /// empty string means the run logged nothing.
        /// </summary>
        static string RunAndReadErrorLog()
        {
            File.Delete(ErrorLogFile);
            new Program().GetSMSSchedule();
            return File.Exists(ErrorLogFile) ? File.ReadAllText(ErrorLogFile) : "";
        }

        [Fact]
        public void RunSendsEachReceiverOfTheReachedShiftItsSmsOnceAndLogsIt()
        {
            // Two runs that still yield two rows show that a receiver already sent an SMS for the
            // reached shift is not sent it again. In the seeded data, Ravi has been absent 3 days
            // and Anita 2.
            Sql("DELETE FROM SMSLog; SELECT 1");
            new Program().GetSMSSchedule();
            new Program().GetSMSSchedule();
            var log = Sql("SELECT * FROM SMSLog ORDER BY Receivers");
            string days = " days as on " + DateTime.Now.ToString("dd-MM-yyyy") + ".";
            Assert.Equal(2, log.Rows.Count);
            Assert.Equal("SMS sent to 9876543210: Dear Ravi, you have been absent for 3" + days, log.Rows[0]["StatusMessage"]);
            Assert.Equal("SMS sent to 9123456780: Dear Anita, you have been absent for 2" + days, log.Rows[1]["StatusMessage"]);
            Assert.Equal(new object[] { 1, "2", "Kumar", 1, "Dear Anita, you have been absent for 2" + days, 1 }, log.Rows[1].ItemArray.Take(6));
            Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + " 00:00:00", log.Rows[1]["NextTriggeringTime"]);
        }

        [Fact]
        public void RunReportsADatabaseErrorOrAMissingGatewayOrActiveTemplateInTheErrorLogFile()
        {
            try
            {
                // The three steps build on one another in one transaction: Shift stays dropped
                // when the gateway rows go, and both stay so when templates are deactivated.
                Sql("BEGIN; DROP TABLE Shift; SELECT 1");
                Assert.Contains("SqlException", RunAndReadErrorLog());
                Sql("DELETE FROM SMSGatewayConfiguration; SELECT 1");
                Assert.Contains("SMS gateway details are configured", RunAndReadErrorLog());
                Sql("UPDATE SMSTemplate SET IsActive = 0; SELECT 1");
                Assert.Contains("Templates are not in active mode", RunAndReadErrorLog());
            }
            finally
            {
                Sql("ROLLBACK; SELECT 1");
            }
        }

        [Fact]
        public void FailedSendIsLoggedWithTheExceptionAndInTheErrorLogFile()
        {
            try
            {
                Sql("BEGIN; DELETE FROM SMSLog; UPDATE SMSGatewayConfiguration SET ServiceUrl = replace(ServiceUrl, ':8080', ':1'); SELECT 1");
                Assert.Contains("Error in SMS Triggering", RunAndReadErrorLog());
                var log = Sql("SELECT StatusMessage, Status FROM SMSLog");
                Assert.Equal(2, log.Rows.Count);
                Assert.Equal(0, log.Rows[0]["Status"]);
                Assert.Contains("WebException", (string)log.Rows[0]["StatusMessage"]);
            }
            finally
            {
                Sql("ROLLBACK; SELECT 1");
            }
        }

        [Fact]
        public void GatewayUrlCarriesTheWholeNumberAndMessageAndTheWhiteList()
        {
            try
            {
                Sql("BEGIN; DELETE FROM SMSLog; UPDATE SMSContentReplace SET whiteList = '&numbers=9000000000'; UPDATE Employee SET EmployeeName = 'Ravi & Co', MobileNo = '+919876543210' WHERE EmployeeID = 1; SELECT 1");
                new Program().GetSMSSchedule();
                Assert.StartsWith("SMS sent to +919876543210,9000000000: Dear Ravi & Co, you have been absent", (string)Sql("SELECT StatusMessage FROM SMSLog WHERE Receivers = '1'").Rows[0][0]);
            }
            finally
            {
                Sql("ROLLBACK; SELECT 1");
            }
        }

        [Fact]
        public void QueryIsReadIntoANamedTableAndFailingCallsThrow()
        {
            DataTable shifts = database.GettingDataFromDatabase("SELECT Shift_Id, StartTime FROM Shift ORDER BY Shift_Id", "Shift");
            Assert.Equal("Shift", shifts.TableName);
            Assert.Equal(new object[] { 2, "23:59:59" }, shifts.Rows[1].ItemArray);
            // A missing procedure and a failing query both reach the caller as SqlException.
            Assert.Throws<SqlException>(() => database.GettingDataTable("Proc_TA_NoSuchProcedure"));
            Assert.Throws<SqlException>(() => database.GettingDataFromDatabase("SELECT * FROM NoSuchTable", "None"));
        }
    }
}
