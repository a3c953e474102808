/*
 * Builds a SQL login connection string for the SlimAtt database from the SqlServer section of
 * Settings.ini and uses it to insert worker rows 12 and 40. It then gives the same connection
 * string to AttLogFiles, which writes three punches into a log in a new temporary folder. Finally
 * it passes the log, the ini path, today's date and a progress bar to SaveAttLogFileToDB and
 * prints what that call returns.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using SlimAtt;
using SlimIni;
using SlimSqlServerConnect;

// Does the calling program's part: writes a few device punches to a log, then syncs that log to the
// database of the shipped Settings.ini, with mail and archiving on. Run it from the repository root.
class Example
{
    static void Main()
    {
        // The absolute path goes both to IniFile and to SaveAttLogFileToDB, so both read the same
        // file.
        string IniPath = Path.GetFullPath("Settings.ini");
        IniFile Ini = new IniFile(IniPath);
        string ConnStr = new SqlConnections().MakeConnectionString(Ini.IniReadValue("SqlServer", "ServerName"),
            Ini.IniReadValue("SqlServer", "SqlInstance"), Ini.IniReadValue("SqlServer", "UserName"), Ini.IniReadValue("SqlServer", "Password"), "SlimAtt");

        using (SqlConnection conn = new SqlConnection(ConnStr))
        {
            conn.Open();
            foreach (int WorkerNum in new[] { 12, 40 })
            {
                SqlCommand Cmd = new SqlCommand("Insert Into Workers (WorkerNum, Name, Father, Family) Values (@WorkerNum, @Name, @Father, @Family)", conn);
                Cmd.Parameters.AddWithValue("@WorkerNum", WorkerNum);
                Cmd.Parameters.AddWithValue("@Name", WorkerNum == 12 ? "Dana" : "Yossi");
                Cmd.Parameters.AddWithValue("@Father", "Avi");
                Cmd.Parameters.AddWithValue("@Family", "Levi");
                Cmd.ExecuteNonQuery();
            }
        }

        // GetRandomFileName gives a new folder name on each run, so each run starts with a log
        // file that does not exist yet; CreateDirectory on the next line makes that folder.
        string LogFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "AttLog.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
        AttLogFiles Att = new AttLogFiles(ConnStr, "ZkSoftware", "WorkerNum", "Example Ltd");
        DateTime Today = DateTime.Today;
        Att.SaveDeviceAttendanceToLogFile(LogFile, false, "12", Today.AddHours(8), 1, 0, 1, 0);
        Att.SaveDeviceAttendanceToLogFile(LogFile, true, "40", Today.AddHours(8.5), 1, 0, 1, 0);
        Att.SaveDeviceAttendanceToLogFile(LogFile, true, "12", Today.AddHours(17), 1, 1, 1, 0);

        ProgressBar PB = new ProgressBar();
        Console.WriteLine(Att.SaveAttLogFileToDB(LogFile, "", IniPath, 1, false, Today, PB, 0, true, true));
    }
}
