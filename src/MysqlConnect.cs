/*
 * Holds MySQL connection settings as public fields; nothing shown reads or checks them.
 */
namespace Team.Sql
{
    public struct MysqlConnect
    {
        public string Server;
        public string Database;
        public string Uid;
        public string Password;
        public int Port;
        public bool AllowZeroDatetime;
        public bool ConvertZeroDatetime;
        public int TimeOut;
    }
}
