/*
 * Sends scheduled SMS messages through an HTTP gateway, driven by stored procedures.
 * GetSMSSchedule loads the gateway settings and active templates, checks each template against the
 * shift list, and for the first shift whose triggering time has come it fetches the receivers and
 * calls SendSMSNotifications once per receiver. That method fills the template, substitutes the
 * number and text into the gateway URL, issues a GET and records the outcome through
 * InsertLogDetails. Failures are also appended to a text file by WriteErrorLog. SMSTriggering
 * holds the decrypted connection string and opens a fresh connection for every stored-procedure
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace SMSSchedulerConsole
{
    class Program
    {
        /// <summary>
        /// Built when Program is constructed, so the connection string is decrypted once, before
        /// any query runs.
        /// </summary>
        SMSTriggering objSms = new SMSTriggering();      
        /// <summary>
        /// Reloaded for every template row, so each template is checked against the current shift
        /// list.
        /// </summary>
        DataTable gdtShift;
        static void Main(string[] args)
        {
            Program SMS = new Program();            
            SMS.GetSMSSchedule();   
        }

        #region  "GET NOTIFICATION SCHEDULE"

        public void GetSMSSchedule()
        {
            DataSet ds;
           string destinationkey, messagekey, serviceUrl;
            int IsShiftTimingReached;
            try
            {
                // The first result set holds the gateway settings (ServiceUrl, DestinationKey,
                // MessageKey), of which only its first row is read. The second holds the templates
                // (TemplateName, SMSTemplate, TemplateID).
                ds = objSms.GettingDataset("Proc_TA_SelectTemplateDetailsForSMSTriggering");
                destinationkey = string.Empty;
                messagekey = string.Empty;
                serviceUrl = string.Empty;
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0)
                    {
                        foreach (DataRow dr in ds.Tables[1].Rows)
                        {
                            gdtShift = objSms.GettingDataTable("Proc_Ta_GettingShiftDetailsForSMS");
                            foreach (DataRow shift in gdtShift.Rows)
                            {
                                Console.WriteLine("Template Name:" + Convert.ToString(dr["TemplateName"]));
                                Console.WriteLine("ShiftID:" + Convert.ToString(shift["Shift_Id"]));
                                SqlParameter p1 = new SqlParameter("@TemplateName", Convert.ToString(dr["TemplateName"]));
                                SqlParameter p2 = new SqlParameter("@ShiftID", Convert.ToString(shift["Shift_Id"]));
                                SqlParameter[] pcol = { p1, p2 };
                                // The procedure's scalar is 1 when this template is due for this
                                // shift. Any other value skips the shift.
                                IsShiftTimingReached = objSms.SP_ExecuteWithReturn(pcol, "Proc_TA_CheckingShiftTimingsReachedTriggeringTime");
                                if (IsShiftTimingReached == 1)
                                {
                                    if (ds.Tables[0].Rows[0]["ServiceUrl"] != null)
                                    {
                                        serviceUrl = Convert.ToString(ds.Tables[0].Rows[0]["ServiceUrl"]);
                                    }
                                    if (ds.Tables[0].Rows[0]["DestinationKey"] != null)
                                    {
                                        destinationkey = Convert.ToString(ds.Tables[0].Rows[0]["DestinationKey"]);
                                    }
                                    if (ds.Tables[0].Rows[0]["MessageKey"] != null)
                                    {
                                        messagekey = Convert.ToString(ds.Tables[0].Rows[0]["MessageKey"]);
                                    }
                                    // The same parameter array is reused here. This works because
                                    // SP_ExecuteWithReturn clears its command's parameters, which
                                    // lets a SqlParameter join another command.
                                    foreach (DataRow receiver in objSms.GettingDataset(pcol, "Proc_TA_GettingReceiversForSMSTriggering").Tables[0].Rows)
                                    {
                                        // serviceUrl is passed by value and SendSMSNotifications
                                        // rewrites only its own copy, so every receiver starts
                                        // from the URL that still holds the placeholder keys.
                                        SendSMSNotifications(serviceUrl, destinationkey, messagekey, Convert.ToString(receiver["Receivers"]), Convert.ToString(dr["SMSTemplate"]), Convert.ToString(receiver["MobNo"]), Convert.ToInt32(dr["TemplateID"]), Convert.ToString(receiver["ExceptionEmployees"]), Convert.ToString(dr["TemplateName"]), Convert.ToInt32(shift["Shift_Id"]), Convert.ToString(receiver["ReceiversID"]), Convert.ToString(receiver["NextTriggeringTime"]), Convert.ToString(receiver["ContinuousDays"]));
                                    }
                                    // Once one shift has fired, the remaining shifts are skipped
                                    // for this template.
                                    break;
                                }
                            }

                        }
                    }
                    else
                    {
                        // Gateway rows are missing while templates exist, so nothing can be sent.
                        // If both sets are empty, the next branch logs inactive templates instead.
                        if (ds.Tables[0].Rows.Count == 0 && ds.Tables[1].Rows.Count > 0)
                        {
                            WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + Environment.NewLine + "Message : To check SMS gateway details are configured in SMS Gateway Configuratioin");
                            WriteErrorLog("*********************************************************************************************");
                        }
                        else if (ds.Tables[1].Rows.Count == 0)
                        {
                            WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + Environment.NewLine + "Message : Templates are not in active mode");
                            WriteErrorLog("*********************************************************************************************");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the loops ends the whole run, leaving later templates
                // unprocessed, and is written to the log file.
                WriteErrorLog(ex.ToString());
            }
        }
        #endregion  "GET NOTIFICATION SCHEDULE"
        #region "SEND SMS"
        /// <summary>
        /// SEND SMS FOR SMS TRIGGERING
        /// </summary>
        public void SendSMSNotifications(string serviceUrl, string destinationKey, string messageKey, string receivers, string SMSTemplate, string MobNo, int templateId, string exceptionEmployees, string TemplateName, int ShiftID, string ReceiversID, string NextTriggeringTime,string ContinuousDays)
        {
            try
            {
                // Placeholders are matched as "=" plus the key, which targets a query-string
                // value. With destination key DK, "to=DK" becomes "to=%2B12" for MobNo "+12".
                // Replace changes every occurrence.
                if (serviceUrl.Contains("=" + destinationKey))

                    serviceUrl = serviceUrl.Replace("=" + destinationKey, "=" + Uri.EscapeDataString(MobNo));
                // The template placeholders are filled before the message goes into the URL, so
                // the sent text carries the receiver name, the day count and today's date.
                if (SMSTemplate.Contains("{User Name}"))
                {
                    SMSTemplate = SMSTemplate.Replace("{User Name}", receivers);
                }
                if (SMSTemplate.Contains("{Count}"))
                {
                    SMSTemplate = SMSTemplate.Replace("{Count}", ContinuousDays);
                }
                if (SMSTemplate.Contains("{Date}"))
                {
                    SMSTemplate = SMSTemplate.Replace("{Date}", DateTime.Now.ToString("dd-MM-yyyy"));
                }
                if (serviceUrl.Contains("=" + messageKey))
                    serviceUrl = serviceUrl.Replace("=" + messageKey, "=" + Uri.EscapeDataString(SMSTemplate));
                // A failed lookup yields an empty table, which skips the suffix and still lets the
                // send go ahead.
                DataTable dtReplaceTable = GetWhiteListData();
                if (dtReplaceTable.Rows.Count > 0)
                {
                    if (Convert.ToString(dtReplaceTable.Rows[0]["whiteList"]) != "")
                    {
                        // Only the first row is used, and its text is appended to the URL
                        // unescaped, after the substitutions above.
                        serviceUrl += Convert.ToString(dtReplaceTable.Rows[0]["whiteList"]);
                    }
                }
                // A blocking HTTP GET. The gateway's response body becomes the log's status
                // message, and an HTTP or network error goes to the catch as a failed send.
                string response = new System.Net.WebClient().DownloadString(serviceUrl);
                InsertLogDetails(templateId, ReceiversID, exceptionEmployees, true, SMSTemplate, ShiftID, response, NextTriggeringTime);
            }
            catch (Exception ex)
            {
                // If this database insert throws, the file log below is never written and the
                // exception propagates to GetSMSSchedule.
                InsertLogDetails(templateId, ReceiversID, exceptionEmployees, false, SMSTemplate, ShiftID, ex.ToString(), NextTriggeringTime);
                WriteErrorLog("Triggered Date & Time: " + DateTime.Now.ToString() + Environment.NewLine + "Template Name: " + TemplateName + Environment.NewLine + "Shift ID" +
                    Environment.NewLine +
           "Error in SMS Triggering : " + ex.Message +
           Environment.NewLine + "Recipient: " + receivers +
           Environment.NewLine + "Message Content: " + SMSTemplate);
                WriteErrorLog("*********************************************************************************************");
            }

        }
        #endregion "SEND SMS"
        #region "INSERT LOG DETAILS"
        /// <summary>
        /// INSERT SMS LOG INFORMATION INTO DATABASE
        /// </summary>
        public void InsertLogDetails(int TemplateId, string Receivers, string exceptionEmployees, bool status, string message, int ShiftID, string StatusMessage, string NextTriggeringTime)
        {
            try
            {
                SqlParameter p1 = new SqlParameter("@TemplateID", Convert.ToString(TemplateId));
                SqlParameter p2 = new SqlParameter("@Receivers", Receivers);
                SqlParameter p3 = new SqlParameter("@ExceptionEmployees", exceptionEmployees);
                SqlParameter p4 = new SqlParameter("@Status", Convert.ToInt32(status));
                SqlParameter p5 = new SqlParameter("@Message", message);
                SqlParameter p6 = new SqlParameter("@ShiftID", ShiftID);
                SqlParameter p7 = new SqlParameter("@StatusMessage", StatusMessage);
                SqlParameter p8 = new SqlParameter("@NextTriggeringTime", NextTriggeringTime);

                SqlParameter[] pCol = { p1, p2, p3, p4, p5, p6, p7, p8 };
                objSms.SP_Execute(pCol, "Proc_TA_InsertSMSLogDetails");
            }
            catch (Exception)
            {

                // Rethrows with the original stack, so callers decide how a failed log insert is
                // handled.
                throw;
            }
        }
        #endregion
        #region "Write ERROR LOG"
        /// <summary>
        /// INSERTING EXCEPTIONAL DETAILS INTO EXCEPTIONAL FILE
        /// </summary>
        /// <param name="message"></param>
        public static void WriteErrorLog(string message)
        {
            // Opens, appends and closes the file on each call, so each message lands on disk
            // immediately. The SMSLog folder is created on first use.
            StreamWriter sw = null;
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\SMSLog"))
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\SMSLog");
            sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\SMSLog\\SMSLogFile.txt", true);
            sw.WriteLine(message);
            sw.Flush();
            sw.Close();

        }
        #endregion
        #region "GET DATA TABLE WHITE LIST MOBILE NUMBER"
        /// <summary>
        /// Get Data Table WHITE LIST MOBILE NUMBER
        /// </summary>
        /// <returns></returns>
        public DataTable GetWhiteListData()
        {

            // Returning an empty table instead of throwing lets SendSMSNotifications treat a
            // lookup error as "no suffix".
            DataTable dtReplaceTable = new DataTable();
            try
            {
                dtReplaceTable = objSms.GettingDataTable("Proc_Ta_ReplacingSMSContent");
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.ToString());
            }
            return dtReplaceTable;
        }
        #endregion
    }
    /// <summary>
    /// Thin ADO.NET wrapper over stored procedures. Each data method assigns a new connection to
    /// connClass and closes it in its own finally block.
    /// </summary>
    public class SMSTriggering
    {
        SqlConnection connClass = null;
        string strDecryptedString = string.Empty;
        public SMSTriggering()
        {
            try
            {

                strDecryptedString = Cryptographys.Cryptography.GetDecryptedConnectionString();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void OpenCon(SqlConnection ConnOpen)
        {
            // Opens only a closed connection, so calling this on an already open connection does
            // nothing.
            if (ConnOpen.State == ConnectionState.Closed)
                ConnOpen.Open();
        }
        public void CloseCon(SqlConnection ConnClose)
        {
            // Closes and disposes only while the connection is open. An already closed connection
            // is left as it is.
            if (ConnClose.State == ConnectionState.Open)
            {
                ConnClose.Close();
                ConnClose.Dispose();
            }
        }

        public DataTable GettingDataFromDatabase(string SqlQuery, string tableName)
        {
            try
            {
                connClass = new SqlConnection(strDecryptedString);
                SqlDataAdapter da = new SqlDataAdapter(SqlQuery, connClass);
                DataSet ds = new DataSet();
                da.Fill(ds, tableName);
                ds.Tables[0].TableName = tableName;
                da.Dispose();
                return ds.Tables[0];
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
            }
        }
        public DataSet GettingDataset(string strCmd)
        {
            connClass = new SqlConnection(strDecryptedString);
            SqlCommand sqlCmd;
            SqlDataAdapter da = new SqlDataAdapter();
            DataSet ds = new DataSet();
            sqlCmd = connClass.CreateCommand();
            sqlCmd.Connection = connClass;
            sqlCmd.CommandType = CommandType.StoredProcedure;
            sqlCmd.CommandText = strCmd;
            // A timeout of 0 makes the command wait without limit, so a slow procedure blocks the
            // run instead of failing.
            sqlCmd.CommandTimeout = 0;
            OpenCon(connClass);
            try
            {
                da.SelectCommand = sqlCmd;
                // Fill yields one DataTable per result set the procedure returns, in order.
                // GetSMSSchedule relies on this for Tables[0] and Tables[1].
                da.Fill(ds);
                da.SelectCommand.Connection.Close();
                da.SelectCommand.Dispose();
                da.Dispose();
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                // Clearing detaches the caller's SqlParameter objects from this command so that
                // they can be added to another one.
                sqlCmd.Parameters.Clear();
                sqlCmd.Dispose();
            }
        }
        public DataSet GettingDataset(SqlParameter[] paramCol, string strCmd)
        {
            connClass = new SqlConnection(strDecryptedString);
            SqlCommand sqlCmd;
            SqlDataAdapter da = new SqlDataAdapter();
            DataSet ds = new DataSet();
            sqlCmd = connClass.CreateCommand();
            sqlCmd.Connection = connClass;
            sqlCmd.CommandType = CommandType.StoredProcedure;
            sqlCmd.CommandText = strCmd;
            // The caller's parameter objects join this command and are detached again in the
            // finally block below.
            sqlCmd.Parameters.AddRange(paramCol);
            sqlCmd.CommandTimeout = 0;
            OpenCon(connClass);
            try
            {
                da.SelectCommand = sqlCmd;
                da.Fill(ds);
                da.SelectCommand.Connection.Close();
                da.SelectCommand.Dispose();
                da.Dispose();
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                sqlCmd.Parameters.Clear();
                sqlCmd.Dispose();
            }
        }
        public void SP_Execute(SqlParameter[] paramCol, string strCmd)
        {
            connClass = new SqlConnection(strDecryptedString);
            SqlCommand sqlCmd = connClass.CreateCommand();
            sqlCmd.Connection = connClass;
            sqlCmd.CommandType = CommandType.StoredProcedure;
            sqlCmd.CommandText = strCmd;
            sqlCmd.Parameters.AddRange(paramCol);
            sqlCmd.CommandTimeout = 0;
            OpenCon(connClass);
            try
            {
                // No result is read. Only a thrown exception tells the caller that the insert or
                // update failed.
                sqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
            }
        }
        public DataTable GettingDataTable(string strCmd)
        {
            connClass = new SqlConnection(strDecryptedString);
            SqlCommand sqlCmd;
            SqlDataAdapter da = new SqlDataAdapter();
            DataSet ds = new DataSet();
            sqlCmd = connClass.CreateCommand();
            sqlCmd.Connection = connClass;
            sqlCmd.CommandType = CommandType.StoredProcedure;
            sqlCmd.CommandText = strCmd;
            sqlCmd.CommandTimeout = 0;
            OpenCon(connClass);
            try
            {
                da.SelectCommand = sqlCmd;
                da.Fill(ds);
                da.SelectCommand.Connection.Close();
                da.SelectCommand.Dispose();
                da.Dispose();

                // Only the first result set is returned. A procedure that returns no result set
                // makes this index throw.
                return ds.Tables[0];
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                sqlCmd.Parameters.Clear();
                sqlCmd.Dispose();
            }
        }

        public int SP_ExecuteWithReturn(SqlParameter[] paramCol, string strCmd)
        {
            connClass = new SqlConnection(strDecryptedString);
            SqlCommand sqlCmd = connClass.CreateCommand();
            sqlCmd.Connection = connClass;
            sqlCmd.CommandType = CommandType.StoredProcedure;
            sqlCmd.CommandText = strCmd;
            sqlCmd.Parameters.AddRange(paramCol);
            sqlCmd.CommandTimeout = 0;
            OpenCon(connClass);
            int iScalar = 0;
            try
            {
                // The first column of the first row must be a SQL int. No rows (null) or a NULL
                // value (DBNull) makes the cast throw, and the exception propagates to the caller.
                iScalar = (int)sqlCmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                // Detaching here lets GetSMSSchedule pass the same parameters on to GettingDataset
                // afterwards.
                sqlCmd.Parameters.Clear();
                sqlCmd.Dispose();
            }
            return iScalar;
        }
    }
}
