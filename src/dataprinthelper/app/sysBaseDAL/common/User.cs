/*
 * Reads a user's rights on one form through sqlHelper, with both ids bound as parameters.
 */
using System.Data;

namespace sysBaseDAL.common
{
    public class User
    {
        private sqlHelper helper;

        public User(string connectionString)
        {
            helper = new sqlHelper(connectionString);
        }

        //用户在表单上拥有的权限，列 sRightName
        public DataTable getUserFormRight(string iformid, string userid)
        {
            // The result is an empty table when the user has no right on the form.
            return helper.getTableData("select sRightName from bscDataUserFormRight where iFormID=@p0 and sUserID=@p1", iformid, userid);
        }
    }
}
