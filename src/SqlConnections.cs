using System.Data.SqlClient;

namespace SlimSqlServerConnect
{
    public class SqlConnections
    {
        /// <summary>
        /// A SQL login connection string. The data source is ServerName, or ServerName\InstanceName
        /// when an instance is given.
        /// </summary>
        public string MakeConnectionString(string ServerName, string InstanceName, string UserName, string Password, string DBName)
        {
            SqlConnectionStringBuilder Csb = new SqlConnectionStringBuilder();
            Csb.DataSource = (InstanceName == "") ? ServerName : ServerName + "\\" + InstanceName;
            Csb.UserID = UserName;
            Csb.Password = Password;
            Csb.InitialCatalog = DBName;

            return Csb.ConnectionString;
        }
    }
}
