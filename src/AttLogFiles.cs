/*
 * Reads time-clock punch logs saved as tab-separated text, turns each line into a row of a string
 * DataTable, and writes each punch into SQL Server through AttToDb. SaveAttendanceFromTextFileToDB
 * drives the work: it picks a reader by AttTech, then for each row looks the worker up in the
 * source database to choose the target project and database, applies the worker list and month/day
 * filters, and saves in in/out or stack mode. SavedCount and ErrorLines are instance fields reset
 * on each sync and read back by SaveAttLogFileToDB for its message. Optionally it emails an HTML
 * table of the rows read and moves the log file into an AttLogs folder.
 * SaveDeviceAttendanceToLogFile writes lines in the same column layout that the ZkSoftware reader
 * parses.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using SlimDbFunc;
using SlimMath;
using SlimStrings;
using SlimAtt;
using SlimInternet;
using SlimSqlServerConnect;
using System.Net.Mail;


namespace SlimAtt
{
    public class AttLogFiles
    {
        /// <summary>
        /// Performs the inserts. It is built once from the source connection string, but each save
        /// call passes the destination connection string chosen for that row.
        /// </summary>
        AttToDb attToDb;
        ClassDB CDB = new ClassDB();
        NotifyIcon Ntfy;
        ClassDates sMath = new ClassDates();
        ClassControlString CCS = new ClassControlString();

        /// <summary>
        /// Selects the file reader. Any value other than "ZkSoftware" or "SmackBio" leaves the
        /// table empty, so nothing is saved, though the file is still archived when that is
        /// requested.
        /// </summary>
        string AttTech = "";
        string ConnStr = "";
        /// <summary>
        /// Workers column matched against the enroll number. When it is "WorkerLocalNum", the
        /// number is then mapped to WorkerNum in the destination database.
        /// </summary>
        string WorkerKeyField = "";

        /// <summary>
        /// Both counters are reset at the start of every sync. Rows that are filtered out or fail
        /// to parse are counted in neither.
        /// </summary>
        public int SavedCount = 0;
        public int ErrorLines = 0;
        /// <summary>
        /// Prefixed to the subject of the log email.
        /// </summary>
        string CompName = "";

        public AttLogFiles(string strCon , string _AttTech , string _WorkerKeyField , string _CompName)
        {
            AttTech = _AttTech;
            ConnStr = strCon;
            WorkerKeyField = _WorkerKeyField;
            attToDb = new AttToDb(ConnStr);
            CompName = _CompName;


        }

        /// <summary>
        /// Opening with Append false replaces the file, so each call writes only one line. An empty
        /// enroll number writes nothing. Month and day are not zero-padded, but hour, minute and
        /// second are, so 9 h 5 m 7 s is written 09:05:07.
        /// </summary>
        public void SaveDeviceAttendanceToLogFile(string FilePath, bool Append,
                                                    string EnrollNumber, DateTime LogDate, int MachineNum,
                                                        int InOutMode, int VerifyMode, int WorkerCode)
        {
            if (EnrollNumber != "")
            {
                using (StreamWriter sw = new StreamWriter(FilePath, Append))
                {
                    // {0,5} right-aligns the enroll number to five characters with leading spaces.
                    // int.TryParse accepts leading white space by default, so padded numbers parse
                    // back during a sync.
                    sw.WriteLine(string.Format("{0,5}", EnrollNumber) + "\t" +
                        LogDate.Year + "-" + LogDate.Month + "-" + LogDate.Day + " " +
                        LogDate.Hour.ToString("00") + ":" + LogDate.Minute.ToString("00") + ":" + LogDate.Second.ToString("00") +
                        "\t" + MachineNum + "\t" + InOutMode + "\t" + VerifyMode + "\t" + WorkerCode);
                }
            }
        }


        /// <summary>
        /// Runs a full sync with no worker list and no day window. TotalCount is the total of
        /// saved and failed rows, so the message reads as, for example, 8 saved out of 10.
        /// </summary>
        public string SaveAttLogFileToDB(string LogFile, string ExceptionsSyncFile
            , string iniSettingsFile, int ProjNum, bool SaveToMonth, DateTime MonthToSave , ProgressBar PB
            , SByte SyncMethod, bool DelFileAfterSync, bool SendNewLogsToEmail)
        {
            string RetMessage = "";

            // An empty worker list and DayFrom/DayTo of 0 mean that only the month filter can
            // apply, and only when SaveToMonth is set.
            int TotalCount = SaveAttendanceFromTextFileToDB(LogFile, ExceptionsSyncFile, iniSettingsFile
                , ProjNum, "", SaveToMonth, MonthToSave , PB ,  SyncMethod , 0 , 0 , DelFileAfterSync , SendNewLogsToEmail);

            RetMessage = "";
            // When nothing was saved and no line failed, the message stays empty. A failures-only
            // run yields only the error line.
            if (SavedCount > 0)
            {
                RetMessage = "נשמרו (" + SavedCount + ") שורות מתוך  " + TotalCount + " בהצלחה . ";
            }

            if (ErrorLines > 0)
            {
                RetMessage = RetMessage + "\r\n שורות שגויות : " + ErrorLines;
            }

            return RetMessage;
        }

        
        /// <summary>
        /// Returns the number of rows that reached a save attempt, whether saved or failed. For
        /// example, 10 lines with 1 bad date, 2 outside the month, 6 saved and 1 failed return 7.
        /// </summary>
        public int SaveAttendanceFromTextFileToDB(string LogFile, string ExceptionSyncFile
            , string iniSettingsFile  , int ProjNum,string ListWorkers, bool SaveToMonth, DateTime MonthToSave, ProgressBar pb
            , SByte SyncMethod, byte DayFrom , byte DayTo ,
            bool DelFileAfterSync, bool SendNewLogsToEmail)
        {
            // Columns added by name alone have the string type, so numbers stored by the SmackBio
            // reader are held as text and parsed again below.
            DataTable AttTable = new DataTable();
            AttTable.Columns.Add("EnrollNumber");
            AttTable.Columns.Add("LogDate");
            AttTable.Columns.Add("MachineNum");
            AttTable.Columns.Add("InOutMode");
            AttTable.Columns.Add("VerifyMode");
            AttTable.Columns.Add("WorkerCode");

            string DestConnStr = ConnStr;
            SqlConnection conn = new SqlConnection(ConnStr);


            SavedCount = 0;
            ErrorLines = 0;

            // Each reader adds one row per line of the file, and a missing file adds none.
            if (AttTech == "ZkSoftware")
            {
                ReadLogFileZkSoftware(LogFile, AttTable);
            }
            else if (AttTech == "SmackBio")
            {
                ReadLogFileSmackBio(LogFile, AttTable);
            }

            SqlConnection DestConn;
            string Tmps = "";

            string InOutName = "";
            string WorkerName = "";
            string HtmlAttLogs = "";
            string LogTableLine = "";

            // An empty table skips all database work and email, and leaves the progress bar
            // untouched.
            if (AttTable.Rows.Count > 0)
            {
                SByte InOutMode = 0;
                int WorkerNum = 0;
                int LocalWorkerNum = 0;

                int MaxEnterNum = 0;
                int ReadLogsCount = 0;

                DateTime WorkDay = new DateTime();
                int DestProjNum = ProjNum;

                Boolean IsDestProject = false;
                string DestDBName = "";

                // The bar is advanced once per row, including skipped rows, so it ends at Maximum.
                pb.Maximum = AttTable.Rows.Count;
                pb.Visible = true;
                pb.Value = 0;

                foreach (DataRow Dr in AttTable.Rows)
                {

                    ReadLogsCount++;

                    // Per-row values are reset so that routing, the label and the date of the
                    // previous punch cannot carry over. WorkDay starts at DateTime.MinValue.
                    InOutMode = -1;
                    WorkerNum = 0;
                    DestProjNum = ProjNum;
                    IsDestProject = false;
                    DestDBName = "";
                    InOutName = "";
                    WorkDay = new DateTime();

                    // An enroll number that does not parse leaves WorkerNum at 0, and the row is
                    // skipped at the parse check below.
                    int.TryParse(Dr["EnrollNumber"].ToString(), out WorkerNum);
                    // Worker details and routing flags are always read from the source connection,
                    // by the worker key field, even when the punch is saved elsewhere.
                    WorkerName = CDB.GetOneFieldByCondition(conn, "Workers", "Name", WorkerKeyField + "=" + WorkerNum);
                    WorkerName = WorkerName + ' ' + CDB.GetOneFieldByCondition(conn, "Workers", "Father", WorkerKeyField + "=" + WorkerNum);
                    WorkerName = WorkerName + ' ' + CDB.GetOneFieldByCondition(conn, "Workers", "Family", WorkerKeyField + "=" + WorkerNum);

                    // Only text that bool.TryParse accepts, such as "True", turns on routing to
                    // another project or database.
                    Tmps = CDB.GetOneFieldByCondition(conn, "Workers", "SaveAttToAnotherDB", WorkerKeyField + "=" + WorkerNum);
                    if (Tmps != "")
                    {
                        bool.TryParse(Tmps, out IsDestProject);
                    }


                    if (IsDestProject == true)
                    {
                        // An empty value keeps ProjNum. A non-empty value that does not parse sets
                        // DestProjNum to 0, because a failed TryParse writes 0.
                        Tmps = CDB.GetOneFieldByCondition(conn, "Workers", "DestAttProjNum", WorkerKeyField + "=" + WorkerNum);
                        if (Tmps != "")
                        {
                            int.TryParse(Tmps, out DestProjNum);
                        }
                    }

                    
                    // Reset for every row, so a destination built for one worker is never used for
                    // the next.
                    DestConnStr = ConnStr;

                    if (IsDestProject == true)
                    {
                        // A different database is used only when the flag is set, the DB name is
                        // non-empty and the ini file exists. Otherwise the punch goes to the
                        // source database, possibly under DestProjNum.
                        Tmps = CDB.GetOneFieldByCondition(conn, "Workers", "DestAttDB", WorkerKeyField + "=" + WorkerNum);
                        if (Tmps != "")
                        {
                            DestDBName = Tmps;
                        }

                        if (DestDBName != "")
                        {
                            if (File.Exists(iniSettingsFile))
                            {

                                SqlConnections sqlConns = new SqlConnections();

                                SlimIni.IniFile SettingsIniF = new SlimIni.IniFile(iniSettingsFile);
                                // Server, instance and credentials come from the SqlServer
                                // section, so only the database name varies per worker.
                                string ServerName = SettingsIniF.IniReadValue("SqlServer", "ServerName");
                                string InstanceName = SettingsIniF.IniReadValue("SqlServer", "SqlInstance");
                                string ServerUser = SettingsIniF.IniReadValue("SqlServer", "UserName");
                                string ServerPass = SettingsIniF.IniReadValue("SqlServer", "Password");

                                DestConnStr = sqlConns.MakeConnectionString(ServerName, InstanceName, ServerUser,
                                    ServerPass, DestDBName);

                            }
                        }

                    }

                    DestConn = new SqlConnection(DestConnStr);

                    // The lookup runs against the destination database. When no match is found,
                    // WorkerNum keeps the local number. The name and routing lookups above used
                    // the unmapped number on the source connection.
                    if (WorkerKeyField == "WorkerLocalNum")
                    {
                        LocalWorkerNum = WorkerNum;
                        Tmps = CDB.GetOneFieldByCondition(DestConn, "Workers", "WorkerNum", "WorkerLocalNum=" + LocalWorkerNum);
                        if (Tmps != "")
                            int.TryParse(Tmps, out WorkerNum);
                    }


                    // Both the mode and a non-zero worker are required. A SmackBio status other
                    // than S, O, E or A leaves InOutMode empty, so that row fails here.
                    // DateTime.TryParse uses the current culture.
                    if (SByte.TryParse(Dr["InOutMode"].ToString(), out InOutMode) && WorkerNum != 0)
                        if (DateTime.TryParse(Dr["LogDate"].ToString(), out WorkDay))
                        {
                            bool IsInRange = true;

                            // The list is compared after local-number mapping, so it must hold
                            // WorkerNum values.
                            if (ListWorkers != "")
                            {
                                // The list is expected as comma-terminated numbers, for example
                                // "12,40,". Each number must match a whole entry.
                                if (("," + ListWorkers).Contains("," + WorkerNum.ToString() + ",") == false) { IsInRange = false; }
                            }

                            // The day window applies only when both bounds are non-zero and is
                            // inclusive. For example, DayFrom 1 and DayTo 15 keep the 15th and
                            // drop the 16th.
                            if (SaveToMonth == true && IsInRange == true)
                            {
                                if (WorkDay.Year != MonthToSave.Year) { IsInRange = false; }
                                if (WorkDay.Month != MonthToSave.Month) { IsInRange = false; }
                                if (DayFrom != 0 && DayTo !=0)
                                {
                                    if (WorkDay.Day < DayFrom || WorkDay.Day > DayTo) { IsInRange = false; }
                                }
                                
                            }

                            if (IsInRange == true)
                            {
                                // SyncMethod 0 saves in/out pairs and 1 saves in stack mode. Any
                                // other value saves and counts nothing.
                                if (SyncMethod == 0)
                                {
                                    // Device modes 0, 3 and 4 are saved as 0, and 1, 2 and 5 as 1.
                                    // Any other mode is neither saved nor counted, and InOutName
                                    // stays empty.
                                    switch (InOutMode)
                                    {
                                        case 0:
                                        case 3:
                                        case 4:

                                            // The next EnterNum is the last EnterNum found for the
                                            // same project, worker and calendar day, plus one. The
                                            // CONVERT to yyyymmdd drops the time of day, so every
                                            // punch that day shares the sequence. If the last one
                                            // is 2, this punch gets 3.
                                            MaxEnterNum = CDB.GetLastFieldNumByWhere(DestConn, "WorkSched_Hours", "EnterNum", "Where ProjectNum ="+ DestProjNum + " And WorkerNum=" + WorkerNum
                                                                                    + " And cast(CONVERT(varchar(8), WorkDay, 112) AS datetime)='" + sMath.ConvertDateToSqlDate(WorkDay) + "'");
                                            MaxEnterNum++;

                                            if (attToDb.SaveLogLineToDbInOutMode(DestConnStr, DestProjNum, WorkerNum, 0, WorkDay, MaxEnterNum) == true)
                                            {
                                                SavedCount++;
                                            }
                                            else
                                            {
                                                ErrorLines++;
                                            }

                                            InOutName = "כניסה";

                                            break;

                                        case 1:
                                        case 2:
                                        case 5:

                                            // Uses the same sequence as entries, so entry and exit
                                            // punches of one day share one run of EnterNum values.
                                            MaxEnterNum = CDB.GetLastFieldNumByWhere(DestConn, "WorkSched_Hours", "EnterNum", "Where ProjectNum =" + DestProjNum + " And WorkerNum=" + WorkerNum
                                                                                    + " And cast(CONVERT(varchar(8), WorkDay, 112) AS datetime)='" + sMath.ConvertDateToSqlDate(WorkDay) + "'");
                                            MaxEnterNum++;

                                            if (attToDb.SaveLogLineToDbInOutMode(DestConnStr, DestProjNum, WorkerNum, 1, WorkDay, MaxEnterNum) == true)
                                            {
                                                SavedCount++;
                                            }
                                            else
                                            {
                                                ErrorLines++;
                                            }

                                            InOutName = "יציאה";
                                            break;
                                    }
                                }
                                else if (SyncMethod == 1)
                                {
                                    // Stack mode passes no EnterNum and hands the worker number
                                    // over as text.
                                    if (attToDb.SaveLogLineToDbStackMode(DestConnStr, DestProjNum,
                                        WorkerNum.ToString(), WorkDay) == true)
                                    {
                                        SavedCount++;
                                    }
                                    else
                                    {
                                        ErrorLines++;
                                    }
                                }
                            }
                        }

                    // Every row read gets an email line, including rows that were filtered out or
                    // failed to parse. When the date is not parsed, WorkDay stays at
                    // DateTime.MinValue.
                    if (SendNewLogsToEmail == true)
                    {
                        // The label is empty in stack mode and for modes outside the two case
                        // groups.
                        LogTableLine = GetAttTableLogLine(WorkerNum, WorkerName, InOutName, WorkDay);
                        HtmlAttLogs = HtmlAttLogs + LogTableLine + "\r\n";
                    }

                    pb.Value += 1;

                }

                pb.Visible = false;

                // LogsCount is SavedCount, so the total in the heading can be smaller than the
                // number of table rows, which lists every row read.
                if (SendNewLogsToEmail == true && HtmlAttLogs != "")
                {
                    SendLogsToClientEmail(HtmlAttLogs, iniSettingsFile , SavedCount);
                }

            }

            // Runs whether or not any row was read or saved, so an unknown AttTech or an empty
            // file is still archived when the flag is set.
            if (DelFileAfterSync == true)
            {
                string AttFilesFolder = Path.GetDirectoryName(LogFile) + "\\AttLogs";
                if (!Directory.Exists(AttFilesFolder))
                {
                    Directory.CreateDirectory(AttFilesFolder);
                }
                

                // The archive name has minute resolution, e.g. "log-year.month.day
                // hour.minute.txt" with two spaces. File.Copy is called without overwrite, so an
                // existing file of that name makes it throw.
                string LogFileToCopy = AttFilesFolder + '\\' + Path.GetFileNameWithoutExtension(LogFile) + "-" + DateTime.Now.Year + '.' + DateTime.Now.Month + '.'+DateTime.Now.Day+
                    "  " + DateTime.Now.Hour + '.' + DateTime.Now.Minute + Path.GetExtension(LogFile);
                if (File.Exists(LogFile))
                {
                    File.Copy(LogFile, LogFileToCopy);

                    while (!File.Exists(LogFileToCopy)) { }
                    File.Delete(LogFile);
                }
                
            }

            // Equals the number of rows that reached a save call. The caller uses it as the total
            // of the message.
            return SavedCount + ErrorLines;
        }

        /// <summary>
        /// Builds one table row in the column order of the header in MakeHTMLAttLogString. The date
        /// uses the current culture's default format, so a row whose date did not parse shows
        /// DateTime.MinValue.
        /// </summary>
        private string GetAttTableLogLine(int WorkerNum, string WorkerName, string InOutName, DateTime LogDate)
        {
            string retVal = "";

            retVal = @"<tr><td>" + InOutName + "</td><td>" + LogDate.ToString() + "</td><td>" + WorkerNum + "</td><td>" + WorkerName + "</td></tr>"; 

            return retVal;
        }


        /// <summary>
        /// Wraps the rows in a right-to-left Hebrew page with a fixed header row. LogsCount is
        /// shown in the heading, and Title is also used as the h1.
        /// </summary>
        private string MakeHTMLAttLogString(string Title, string HtmlLogTable , int LogsCount)
        {
            string retStr = "";

            retStr = @"<!DOCTYPE html>
                        <html dir='rtl' lang='he'>
                            <head>
                                <meta charset='utf-8' />
                                <title>נוכחות עובדים</title></head>

                            <body>

                            <div style='width:800px; margin:0 auto; font-family : Arial; font-size :larger ; direction:rtl;'>

                                 <div style='text-align:center;'>
                                    <h1>" + Title + @"</h1>
                                </div>

                                 <div><h3>סה'כ נוכחות : "+ LogsCount + "</h3></div><div>"+
@"
                                        <table  border='1' style='background-color: aliceblue;' >

                                              <tr style='background-color :beige  ;   font-size : x-large ; '>
                                                <td style='width:100px;'>סוג נוכחות</td>
                                                <td style='width:220px;'>תאריך נוכחות</td>                                    
                                                <td style='width:120px;'>מספר עובד</td>
                                                <td style='width:230px;'>שם עובד</td>
                                    
                                             </tr>" +
                                            HtmlLogTable + 
@"</table>

                                    </div>

                                    </div>

                                </body>

                            </html>";

            return retStr;
        }

        /// <summary>
        /// Reads SMTP settings from the EMAIL_SETTINGS section of the same ini file. A missing or
        /// non-numeric port becomes 0, and a missing RequireSSL becomes false. The MailMessage body
        /// carries the subject and raw rows, while the full HTML page is passed separately to
        /// ClassMail.SendMail.
        /// </summary>
        private void SendLogsToClientEmail(string HtmlLogTable , string iniSettingsFile , int LogsCount)
        {
            string SmtpServer = "";
            int PortNumber = 0;

            string EMailAdd = "";
            string UserName = "";
            string UserPass = "";
            Boolean RequireSSL = false;
            string Signature = "";
            string MailToSendTo = "";

            SlimIni.IniFile EmailIniF = new SlimIni.IniFile(iniSettingsFile);
            SmtpServer = EmailIniF.IniReadValue("EMAIL_SETTINGS", "SmtpServerName");
            int.TryParse(EmailIniF.IniReadValue("EMAIL_SETTINGS", "PortNumber"), out PortNumber);
            EMailAdd = EmailIniF.IniReadValue("EMAIL_SETTINGS", "EMailAddress");
            UserName = EmailIniF.IniReadValue("EMAIL_SETTINGS", "UserName");
            UserPass = EmailIniF.IniReadValue("EMAIL_SETTINGS", "UserPass");
            Boolean.TryParse(EmailIniF.IniReadValue("EMAIL_SETTINGS", "RequireSSL"), out RequireSSL);
            Signature = EmailIniF.IniReadValue("EMAIL_SETTINGS", "Signature");
            MailToSendTo = EmailIniF.IniReadValue("EMAIL_SETTINGS", "MailToSendTo");

            ClassMail SendMail = new ClassMail();

            MailMessage EmailMess = new MailMessage();
            // The subject holds CompName and the current local date and time, and is reused as the
            // page title.
            EmailMess.Subject = CompName + " - נוכחות עובדים ביום : " + DateTime.Now.ToString();
            EmailMess.Body = EmailMess.Subject + "\r\n" + HtmlLogTable;

            string HTMLMessage = MakeHTMLAttLogString(EmailMess.Subject,HtmlLogTable
                ,LogsCount);

            SendMail.SendMail(EmailMess, SmtpServer, PortNumber
                , EMailAdd, UserName, UserPass, MailToSendTo, "", "", EmailMess.Subject
                , HTMLMessage, null, RequireSSL);
        }



        /// <summary>
        /// A missing file leaves the table unchanged. Every line adds a row, including blank ones,
        /// where Split yields one empty field. Missing columns stay DBNull and read back as empty
        /// text, so those rows fail parsing during the sync.
        /// </summary>
        private void ReadLogFileZkSoftware(string MyFile, DataTable DT)
        {
            string MyLine = "";
            string[] MyArr;
            DataRow Dr;

            if (File.Exists(MyFile))
            {
                using (StreamReader reader = new StreamReader(MyFile))
                {
                    int n = 0;

                    while ((MyLine = reader.ReadLine()) != null)
                    {
                        MyArr = MyLine.Split('\t');
                        Dr = DT.Rows.Add();
                        if (MyArr.Length > 0) { Dr["EnrollNumber"] = MyArr[0]; }
                        if (MyArr.Length > 1) { Dr["LogDate"] = MyArr[1]; }
                        if (MyArr.Length > 2) { Dr["MachineNum"] = MyArr[2]; }
                        if (MyArr.Length > 3) { Dr["InOutMode"] = MyArr[3]; }
                        if (MyArr.Length > 4) { Dr["VerifyMode"] = MyArr[4]; }
                        if (MyArr.Length > 5) { Dr["WorkerCode"] = MyArr[5]; }

                        n++;
                    }

                }
            }

        }

        /// <summary>
        /// SmackBio columns used are: 1 machine, 2 enroll number, 5 verify mode, 6 status, 8 worker
        /// code and 9 date. A non-numeric enroll number is stored as 0, so that row is later
        /// skipped. A missing file leaves the table empty.
        /// </summary>
        private void ReadLogFileSmackBio(string MyFile, DataTable DT)
        {
            string MyLine = "";
            string[] MyArr;
            DataRow Dr;
            int EnrollNum = 0;

            if (!File.Exists(MyFile)) { return; }
            using (StreamReader reader = new StreamReader(MyFile))
            {
                int n = 0;
                while ((MyLine = reader.ReadLine()) != null)
                {

                    MyArr = MyLine.Split('\t');
                    Dr = DT.Rows.Add();

                    EnrollNum = 0;
                    // With fewer than three fields the enroll number stays DBNull, reads back as
                    // empty text, and the row is skipped because WorkerNum stays 0.
                    if (MyArr.Length > 2)
                    {
                        int.TryParse(MyArr[2], out EnrollNum);
                        Dr["EnrollNumber"] = EnrollNum;
                    }
                    if (MyArr.Length > 9) { Dr["LogDate"] = MyArr[9]; }
                    if (MyArr.Length > 1) { Dr["MachineNum"] = MyArr[1]; }
                    if (MyArr.Length > 5) { Dr["VerifyMode"] = MyArr[5]; }

                    if (MyArr.Length > 6) 
                    {
                        // S and O map to mode 0, and E and A to mode 1. Any other status leaves
                        // InOutMode unset, which makes the sync skip the row.
                        switch (MyArr[6])
                        {
                            case "S":
                            case "O":
                                Dr["InOutMode"] = 0;
                                break;
                            case "E":
                            case "A":
                                Dr["InOutMode"] = 1;
                                break;
                        }
                    }
                    if (MyArr.Length > 8) { Dr["WorkerCode"] = MyArr[8]; }

                    n++;
                }
            }
        }
    }
}
