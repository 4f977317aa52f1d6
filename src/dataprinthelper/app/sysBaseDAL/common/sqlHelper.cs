/*
 * Runs SQL through MySqlConnector, creating a new connection for each call and disposing of it
 * when the call ends.
 */
using System.Data;
using MySqlConnector;

namespace sysBaseDAL.common
{
    public class sqlHelper
    {
        private string connectionString;

        public sqlHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        //执行查询，values 依次绑定为参数 @p0、@p1 ...
        public DataTable getTableData(string sql, params object[] values)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            using (MySqlCommand comm = new MySqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // The names match the placeholders callers write, so @p0 takes values[0], @p1
                    // takes values[1], and so on.
                    comm.Parameters.AddWithValue("@p" + i.ToString(), values[i]);
                }
                DataTable dt = new DataTable();
                // No explicit Open here: the adapter opens the closed connection for the fill and
                // closes it afterwards.
                new MySqlDataAdapter(comm).Fill(dt);
                return dt;
            }
        }

        public int commExec(string sql)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            using (MySqlCommand comm = new MySqlCommand(sql, conn))
            {
                // ExecuteNonQuery needs an open connection; it returns the affected-row count, and
                // the SQL runs as given with no parameters.
                conn.Open();
                return comm.ExecuteNonQuery();
            }
        }
    }
}
