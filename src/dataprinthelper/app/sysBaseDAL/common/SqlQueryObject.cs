/*
 * Builds and runs SELECT statements through sqlHelper, binding values as numbered parameters @p0,
 * @p1 and so on in the order sqlHelper adds them. SqlQueryObject composes the statement from a
 * table, a field list and AND-joined SqlFilter conditions; SqlQueryExec runs given SQL text with
 * positional values.
 */
using System.Collections.Generic;
using System.Data;

namespace sysBaseDAL.common
{
    public class SqlFilter
    {
        /// <summary>
        /// FieldName and Operator are placed into the SQL text as written; only Value is bound as a
        /// parameter.
        /// </summary>
        public string FieldName;
        public string Operator;
        public object Value;

        public SqlFilter(string fieldName, string op, object value)
        {
            FieldName = fieldName;
            Operator = op;
            Value = value;
        }
    }

    //单表查询：select fields from table where 各条件 and 连接，条件值作为参数
    public class SqlQueryObject
    {
        private string tableName;
        private string fields;
        public List<SqlFilter> Filters = new List<SqlFilter>();

        //noLock: MariaDB 的一致性读本不加锁，无需另加提示
        public SqlQueryObject(string tableName, string fields, bool noLock)
        {
            this.tableName = tableName;
            this.fields = fields;
        }

        public DataTable[] SqlQueryExec(string connectionString)
        {
            string sql = "select " + fields + " from " + tableName;
            object[] values = new object[Filters.Count];
            for (int i = 0; i < Filters.Count; i++)
            {
                // Filter i uses @pi, e.g. fields * on table t with filters (sBillNo, =, A001) and
                // (nQty, >, 1) gives select * from t where sBillNo = @p0 and nQty > @p1; with no
                // filters there is no where clause.
                sql += (i == 0 ? " where " : " and ") + Filters[i].FieldName + " " + Filters[i].Operator + " @p" + i.ToString();
                values[i] = Filters[i].Value;
            }
            // The result is a one-element array holding the single query's table.
            return new DataTable[] { new sqlHelper(connectionString).getTableData(sql, values) };
        }
    }

    public class SqlQueryExec
    {
        private string sql;
        private object[] values;

        //values 依次绑定为参数 @p0、@p1 ...
        public SqlQueryExec(string sql, params object[] values)
        {
            this.sql = sql;
            this.values = values;
        }

        public DataTable SqlQueryComm(string connectionString)
        {
            return new sqlHelper(connectionString).getTableData(sql, values);
        }
    }
}
