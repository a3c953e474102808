using System;
using System.Data;
using System.Data.SqlClient;

namespace SlimAtt
{
    /// <summary>
    /// Saves punches as WorkSched_Hours rows. InOutMode is 0 for an entry and 1 for an exit. Each
    /// save gives true when the row was written and false when it failed.
    /// </summary>
    public class AttToDb
    {
        string ConnStr = "";

        public AttToDb(string _ConnStr)
        {
            ConnStr = _ConnStr;
        }

        public bool SaveLogLineToDbInOutMode(string ConnStr, int ProjNum, int WorkerNum, int InOutMode, DateTime WorkDay, int EnterNum)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                using (SqlCommand Cmd = new SqlCommand("Insert Into WorkSched_Hours (ProjectNum, WorkerNum, WorkDay, EnterNum, InOutMode)"
                    + " Values (@ProjNum, @WorkerNum, @WorkDay, @EnterNum, @InOutMode)", conn))
                {
                    Cmd.Parameters.Add("@ProjNum", SqlDbType.Int).Value = ProjNum;
                    Cmd.Parameters.Add("@WorkerNum", SqlDbType.Int).Value = WorkerNum;
                    Cmd.Parameters.Add("@WorkDay", SqlDbType.DateTime).Value = WorkDay;
                    Cmd.Parameters.Add("@EnterNum", SqlDbType.Int).Value = EnterNum;
                    Cmd.Parameters.Add("@InOutMode", SqlDbType.Int).Value = InOutMode;

                    conn.Open();
                    return Cmd.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The punch has no type of its own: after an even count of the worker's punches saved for
        /// that project and day it is an entry, after an odd count an exit. EnterNum is one above
        /// the highest of that day.
        /// </summary>
        public bool SaveLogLineToDbStackMode(string ConnStr, int ProjNum, string WorkerNum, DateTime WorkDay)
        {
            int DayCount = 0;
            int MaxEnterNum = 0;
            int WorkerNumber = 0;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                using (SqlCommand Cmd = new SqlCommand("Select Count(*), Max(EnterNum) From WorkSched_Hours Where ProjectNum=@ProjNum"
                    + " And WorkerNum=@WorkerNum And cast(CONVERT(varchar(8), WorkDay, 112) AS datetime)=@Day", conn))
                {
                    Cmd.Parameters.Add("@ProjNum", SqlDbType.Int).Value = ProjNum;
                    WorkerNumber = int.Parse(WorkerNum);
                    Cmd.Parameters.Add("@WorkerNum", SqlDbType.Int).Value = WorkerNumber;
                    Cmd.Parameters.Add("@Day", SqlDbType.DateTime).Value = WorkDay.Date;

                    conn.Open();
                    using (SqlDataReader Reader = Cmd.ExecuteReader())
                    {
                        Reader.Read();
                        DayCount = Reader.GetInt32(0);
                        MaxEnterNum = Reader.IsDBNull(1) ? 0 : Reader.GetInt32(1);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return SaveLogLineToDbInOutMode(ConnStr, ProjNum, WorkerNumber, DayCount % 2, WorkDay, MaxEnterNum + 1);
        }
    }
}
