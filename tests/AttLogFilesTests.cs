using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SlimAtt;
using Xunit;

namespace SlimAtt.Tests
{
    /// <summary>
    /// Each sync test runs AttLogFiles against the SQL Server stand-in, in a database of its own.
    /// </summary>
    public class AttLogFilesTests
    {
        public const int Port = 14331;
        /// <summary>
        /// A new folder for each run keeps log files from earlier runs out of the tests.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "SlimAttTests", Guid.NewGuid().ToString("N"));

        static AttLogFilesTests()
        {
            // The static constructor starts the server once per run, since the port can be bound
            // only once. The schema path is relative to the test output folder.
            SqlServerStandIn.Start(Port, "../../../../db/Schema.sql");
        }

        /// <summary>
        /// Each test names its own database. The server fills a new one from the schema on first
        /// login, so no test sees another's rows. The password is never checked.
        /// </summary>
        internal static string ConnStr(string DbName)
        {
            return "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + DbName + ";User ID=sa;Password=StandIn1";
        }

        internal static void AddWorker(string DbName, int WorkerNum, object LocalNum = null, object DestProjNum = null, object DestDB = null)
        {
            using (SqlConnection conn = new SqlConnection(ConnStr(DbName)))
            using (SqlCommand Cmd = new SqlCommand("Insert Into Workers (WorkerNum, WorkerLocalNum, Name, Father, Family, SaveAttToAnotherDB,"
                + " DestAttProjNum, DestAttDB) Values (@WorkerNum, @LocalNum, @Name, @Father, @Family, @ToOther, @DestProjNum, @DestDB)", conn))
            {
                Cmd.Parameters.AddWithValue("@WorkerNum", WorkerNum);
                // DBNull makes an omitted optional value a NULL column.
                Cmd.Parameters.AddWithValue("@LocalNum", LocalNum ?? DBNull.Value);
                Cmd.Parameters.AddWithValue("@Name", "Dana");
                Cmd.Parameters.AddWithValue("@Father", "Avi");
                Cmd.Parameters.AddWithValue("@Family", "Levi" + WorkerNum);
                // SaveAttToAnotherDB is true exactly when a destination database is given.
                Cmd.Parameters.AddWithValue("@ToOther", DestDB != null);
                Cmd.Parameters.AddWithValue("@DestProjNum", DestProjNum ?? DBNull.Value);
                Cmd.Parameters.AddWithValue("@DestDB", DestDB ?? DBNull.Value);
                conn.Open();
                Cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Each saved row as "project:worker yyyy-MM-dd HH:mm #EnterNum InOutMode".</summary>
        internal static string[] Hours(string DbName)
        {
            List<string> Rows = new List<string>();
            using (SqlConnection conn = new SqlConnection(ConnStr(DbName)))
            using (SqlCommand Cmd = new SqlCommand("Select ProjectNum, WorkerNum, WorkDay, EnterNum, InOutMode From WorkSched_Hours Order By WorkerNum, WorkDay", conn))
            {
                conn.Open();
                using (SqlDataReader Reader = Cmd.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        Rows.Add(Reader.GetInt32(0) + ":" + Reader.GetInt32(1) + " " + Reader.GetDateTime(2).ToString("yyyy-MM-dd HH:mm")
                            + " #" + Reader.GetInt32(3) + " " + Reader.GetInt32(4));
                    }
                }
            }
            return Rows.ToArray();
        }

        internal static string WriteFile(string Name, params string[] Lines)
        {
            Directory.CreateDirectory(Dir);
            string FilePath = Path.Combine(Dir, Name);
            File.WriteAllLines(FilePath, Lines);
            return FilePath;
        }

        internal static string Zk(object Enroll, string LogDate, int InOutMode)
        {
            // The same tab layout that SaveDeviceAttendanceToLogFile writes, with InOutMode in the
            // fourth field.
            return Enroll + "\t" + LogDate + "\t1\t" + InOutMode + "\t1\t0";
        }

        internal static string Sync(string DbName, string LogFile, string Tech = "ZkSoftware", SByte Method = 0, string Ini = "none.ini",
            string KeyField = "WorkerNum", bool DelFile = false, bool Mail = false)
        {
            // Project 5, so every expected row starts "5:". The default settings file does not
            // exist, and mail and deletion are off.
            return new AttLogFiles(ConnStr(DbName), Tech, KeyField, "Comp").SaveAttLogFileToDB(LogFile, "", Ini, 5, false,
                DateTime.Now, new ProgressBar(), Method, DelFile, Mail);
        }

        [Fact]
        public void DevicePunchesAreWrittenAsTabSeparatedLines()
        {
            string FilePath = Path.Combine(Dir, "device.txt");
            Directory.CreateDirectory(Dir);
            AttLogFiles Att = new AttLogFiles("", "ZkSoftware", "WorkerNum", "Comp");

            // This line is gone afterwards: the next call also passes false, which starts the file
            // anew. The empty number on the third call writes no line.
            Att.SaveDeviceAttendanceToLogFile(FilePath, false, "old", new DateTime(2020, 1, 1), 1, 0, 1, 0);
            Att.SaveDeviceAttendanceToLogFile(FilePath, false, "12", new DateTime(2026, 3, 4, 7, 5, 9), 1, 0, 15, 0);
            Att.SaveDeviceAttendanceToLogFile(FilePath, true, "", new DateTime(2026, 3, 4, 8, 0, 0), 1, 1, 15, 0);
            Att.SaveDeviceAttendanceToLogFile(FilePath, true, "40", new DateTime(2026, 11, 25, 17, 30, 0), 2, 1, 1, 7);

            // The number is padded to five characters. Month and day are not zero-padded, but the
            // time is.
            Assert.Equal(new[] { "   12\t2026-3-4 07:05:09\t1\t0\t15\t0", "   40\t2026-11-25 17:30:00\t2\t1\t1\t7" }, File.ReadAllLines(FilePath));
        }

        [Fact]
        public void ZkSoftwareCodesAreSavedAsNumberedEntriesAndExits()
        {
            AddWorker("Zk", 12);
            // Codes 0 and 3 save as entries, and 1, 2, 4 and 5 as exits. The lines with "abc", a
            // bad date or code 7 are dropped and counted nowhere. EnterNum restarts at 1 each day.
            string Log = WriteFile("zk.txt", Zk(12, "2026-12-01 08:00:00", 0), Zk(12, "2026-12-01 12:00:00", 1), Zk(12, "2026-12-01 13:00:00", 3),
                Zk(12, "2026-12-02 08:00:00", 2), Zk(12, "2026-12-02 09:00:00", 4), Zk(12, "2026-12-02 17:00:00", 5),
                Zk("abc", "2026-12-02 18:00:00", 0), Zk(12, "not a date", 0), Zk(12, "2026-12-02 19:00:00", 7));

            // Compared letter for letter, including the two spaces before the total and the
            // trailing space.
            Assert.Equal("נשמרו (6) שורות מתוך  6 בהצלחה . ", Sync("Zk", Log));
            Assert.Equal(new[] { "5:12 2026-12-01 08:00 #1 0", "5:12 2026-12-01 12:00 #2 1", "5:12 2026-12-01 13:00 #3 0",
                "5:12 2026-12-02 08:00 #1 1", "5:12 2026-12-02 09:00 #2 0", "5:12 2026-12-02 17:00 #3 1" }, Hours("Zk"));
        }

        [Fact]
        public void SmackBioStatusesAreSavedAsEntriesAndExits()
        {
            // One punch an hour, 01:00 to 05:00, with statuses S, O, E, A and X. S and O save as
            // entries, E and A as exits, and X is dropped.
            string[] Lines = new[] { "S", "O", "E", "A", "X" }.Select((Status, i) =>
                "1\t1\t12\t0\t0\t1\t" + Status + "\t0\t0\t2026-12-01 0" + (i + 1) + ":00:00").ToArray();
            // A log that does not exist gives "" and saves nothing.
            Assert.Equal("", Sync("Smack", Path.Combine(Dir, "missing.txt"), "SmackBio"));

            Assert.Equal("נשמרו (4) שורות מתוך  4 בהצלחה . ", Sync("Smack", WriteFile("smack.txt", Lines), "SmackBio"));
            Assert.Equal(new[] { "5:12 2026-12-01 01:00 #1 0", "5:12 2026-12-01 02:00 #2 0", "5:12 2026-12-01 03:00 #3 1",
                "5:12 2026-12-01 04:00 #4 1" }, Hours("Smack"));
        }

        [Fact]
        public void StackModeAlternatesEntryAndExitWithinADay()
        {
            // In stack mode the file's codes are ignored. The 2 December punch has code 1 but is
            // saved as an entry, being the first of that day.
            string Log = WriteFile("stack.txt", Zk(12, "2026-12-01 08:00:00", 0), Zk(12, "2026-12-01 12:00:00", 0),
                Zk(12, "2026-12-01 13:00:00", 0), Zk(12, "2026-12-02 08:00:00", 1));

            Sync("Stack", Log, Method: 1);
            Assert.Equal(new[] { "5:12 2026-12-01 08:00 #1 0", "5:12 2026-12-01 12:00 #2 1", "5:12 2026-12-01 13:00 #3 0",
                "5:12 2026-12-02 08:00 #1 0" }, Hours("Stack"));
        }

        [Fact]
        public void WorkerListMonthAndDayWindowFilterTheRows()
        {
            string Log = WriteFile("filter.txt", Zk(12, "2026-12-01 08:00:00", 0), Zk(12, "2026-12-02 08:00:00", 0),
                Zk(12, "2026-12-03 08:00:00", 0), Zk(12, "2026-12-04 08:00:00", 0), Zk(40, "2026-12-02 09:00:00", 0),
                Zk(7, "2026-12-02 08:00:00", 0), Zk(12, "2026-11-02 08:00:00", 0), Zk(2, "2026-12-02 08:00:00", 0));
            AttLogFiles Att = new AttLogFiles(ConnStr("Filter"), "ZkSoftware", "WorkerNum", "Comp");

            // Workers 12 and 40, December 2026, days 2 to 3, gives 12 on the 2nd and 3rd and 40 on
            // the 2nd: 3 rows. Worker 2 is not taken as part of "12", and the November row is
            // outside the month.
            Assert.Equal(3, Att.SaveAttendanceFromTextFileToDB(Log, "", "none.ini", 5, "12,40,", true, new DateTime(2026, 12, 1),
                new ProgressBar(), 0, 2, 3, false, false));
            Assert.Equal(new[] { "5:12 2026-12-02 08:00 #1 0", "5:12 2026-12-03 08:00 #1 0", "5:40 2026-12-02 09:00 #1 0" }, Hours("Filter"));

            // With one bound at zero the whole month is kept.
            Assert.Equal(5, Att.SaveAttendanceFromTextFileToDB(Log, "", "none.ini", 5, "12,40,", true, new DateTime(2026, 12, 1),
                new ProgressBar(), 0, 2, 0, false, false));
        }

        [Fact]
        public void RoutedWorkerIsSavedInTheDestinationDatabase()
        {
            // Worker 12 goes to database RouteDest under project 9. Worker 13 has no destination
            // and stays in Route under project 5. The settings file points at the same server.
            AddWorker("Route", 12, DestProjNum: 9, DestDB: "RouteDest");
            AddWorker("Route", 13);
            string Ini = WriteFile("route.ini", "[SqlServer]", "ServerName=127.0.0.1," + Port, "SqlInstance=", "UserName=sa", "Password=x");
            string Log = WriteFile("route.txt", Zk(12, "2026-12-01 08:00:00", 0), Zk(13, "2026-12-01 08:00:00", 0));

            Assert.Equal("נשמרו (2) שורות מתוך  2 בהצלחה . ", Sync("Route", Log, Ini: Ini));
            Assert.Equal(new[] { "9:12 2026-12-01 08:00 #1 0" }, Hours("RouteDest"));
            Assert.Equal(new[] { "5:13 2026-12-01 08:00 #1 0" }, Hours("Route"));

            // Without the settings file the row stays in the source database, under the destination project.
            Sync("Route", Log, Ini: Path.Combine(Dir, "missing.ini"));
            // Hours is sorted by worker, so index 0 is worker 12's row.
            Assert.Equal("9:12 2026-12-01 08:00 #1 0", Hours("Route")[0]);

            // A destination server that can't be reached gives an error line.
            string Unreachable = WriteFile("down.ini", "[SqlServer]", "ServerName=127.0.0.1,1", "UserName=sa", "Password=x");
            // Port 1 refuses the connection. Worker 13 is still saved, so 1 of 2 counts, and the
            // error count follows after CR LF.
            Assert.Equal("נשמרו (1) שורות מתוך  2 בהצלחה . \r\n שורות שגויות : 1", Sync("Route", Log, Ini: Unreachable));
        }

        [Fact]
        public void LocalNumberIsMappedToTheWorkerNumber()
        {
            // Keyed by WorkerLocalNum, log number 7 is worker 112. Worker 7's routing is never
            // used, and number 8, with no match, is saved as 8.
            AddWorker("Local", 112, LocalNum: 7);
            AddWorker("Local", 7, DestProjNum: 9, DestDB: "LocalOther");
            string Log = WriteFile("local.txt", Zk(7, "2026-12-01 08:00:00", 0), Zk(8, "2026-12-01 08:00:00", 0));

            Sync("Local", Log, KeyField: "WorkerLocalNum");
            Assert.Equal(new[] { "5:8 2026-12-01 08:00 #1 0", "5:112 2026-12-01 08:00 #1 0" }, Hours("Local"));
        }

        [Fact]
        public void SyncedLogIsArchivedThenDeletedEvenWhenEmpty()
        {
            string Log = WriteFile("empty.txt");
            // The archive lands in AttLogs beside the log, as name-year.month.day, two spaces,
            // then hour.minute, none zero-padded.
            Func<string> ArchiveName = () => Path.Combine(Dir, "AttLogs", "empty-" + DateTime.Now.Year + "." + DateTime.Now.Month + "."
                + DateTime.Now.Day + "  " + DateTime.Now.Hour + "." + DateTime.Now.Minute + ".txt");
            // The name is taken before and after the sync, so the check holds if the minute
            // changes during it.
            string Before = ArchiveName();

            // An empty log gives "" but is still archived and then deleted.
            Assert.Equal("", Sync("Archive", Log, DelFile: true));
            Assert.False(File.Exists(Log));
            Assert.True(File.Exists(Before) || File.Exists(ArchiveName()));
        }
    }
}
