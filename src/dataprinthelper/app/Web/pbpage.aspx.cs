/*
 * Prepares and launches a report print from the browser, judged by the user's print right on a
 * form. On the first GET, a long-lived cookie stands in for "the client print control is
 * installed". Without the cookie the user is asked to download an installer. With it, loadPb reads
 * a report definition row and runs its SQL statements, binding placeholders as @pN parameters. It
 * fills a PrintJson object with the resulting tables and redirects the browser to a custom scheme
 * carrying Base64 report URLs. loadOldPb builds the same data as XML rowsets inside an inline
 * ActiveX script. SetSqlParm, AddSqlParm and FilterToSql share one value list per statement, whose
 * positions name the parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Configuration;
using System.IO;
using System.Web.Caching;
using sysBaseDAL.common;
using Newtonsoft.Json;
using PrintHelper;

/// <summary>
/// Code-behind page whose whole output is startup scripts or a direct Response.Write; it keeps no
/// state between requests beyond the cookie.
/// </summary>
public class PbPage : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    /// <summary>
    /// Runs only on the initial request (not on postbacks), so a postback to this page prints
    /// nothing.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            HttpCookie aCookie = Request.Cookies["InstallPrintControl"];
            if (aCookie == null) //检测打印控件
            {
                // On this branch loadPb is not called, so after installing the control the user
                // has to load the page again to print.
                ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>if(confirm('检测到打印控件未安装，您是否下载安装？')){ window.location.href='/PrintActivex.exe'; }</script>");

                //创建或重置
                aCookie = new HttpCookie("InstallPrintControl", Guid.NewGuid().ToString());
                // The cookie value is a fresh Guid that nothing reads back; only the cookie's
                // presence matters, and the ten-year expiry makes the prompt appear once per
                // browser.
                aCookie.Expires = DateTime.Now.AddYears(10);
                Response.Cookies.Add(aCookie);
            }
            else
            {
                // Re-sending the cookie with a new expiry on every visit keeps pushing its
                // lifetime ten years ahead of the last use.
                aCookie.Expires = DateTime.Now.AddYears(10);
                Response.SetCookie(aCookie);

                loadPb();
            }
        }

    }

    #region loadPb
    /// <summary>
    /// Checks the print right, loads the pbReportData row for irecno, runs its SQL statements into
    /// PrintJson tables, optionally adds a JSON list table, sets callback URLs, and produces one
    /// report file per copy. It ends by redirecting to the print scheme, and any exception along
    /// the way becomes a browser alert.
    /// </summary>
    private void loadPb()
    {
        string userid;
        userid = System.Web.HttpContext.Current.User.Identity.Name;
        // The user named "master" passes this first gate even without an iformid; everyone else
        // must supply one.
        if (Request["iformid"] == null && userid != "master")
        {
            ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>alert('对不起，你没有权限访问此页面！')</script>");
            return;
        }

        try
        {
            String iformid;
            String key;
            key = "";
            iformid = Request["iformid"].ToString();

            User us = new User(System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString);
            // The rights table returned for this form and user must contain at least one row whose
            // sRightName is 'fprint'; zero rows shows the access-denied alert and stops.
            DataTable rightList= us.getUserFormRight(iformid, userid);
            DataRow[] rights = rightList.Select("sRightName='fprint'");
            if (rights.Length==0)
            {
                ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>alert('对不起，你没有权限访问此页面！')</script>");
                return;
            }

            string strConn;
            string otype;
            string irecno;

            strConn = System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;

            sqlHelper helper = new sqlHelper(strConn);

            // Recognised values later are "show", "design" and "print"; any other value still
            // builds the data but leaves reportFile empty, so the URL points at the temp folder
            // itself.
            otype = (Request["otype"] == null) ? "show" : Request["otype"].ToString();

            irecno = (Request["irecno"] == null) ? "0" : Request["irecno"].ToString();

            int recNo;
            // A non-numeric irecno becomes 0, so only an integer is concatenated into the next
            // query; e.g. "12x" gives 0 and usually the "definition does not exist" alert. The raw
            // irecno text is still what goes into the callback URLs.
            if (!int.TryParse(irecno, out recNo))
            {
                recNo = 0;
            }

            DataTable dt0 = helper.getTableData("select * from pbReportData where iRecNo=" + recNo.ToString());
            if (dt0.Rows.Count>0)
            {
                string pbjson = ""; //pb字符串
                string sql = ""; //数据源sql语句
                string dc; //图片字段名
                // sPbStr holds the report template text, sSql the data statements and sImageFields
                // the picture columns; all three come from the single matched row.
                pbjson = dt0.Rows[0]["sPbStr"].ToString();
                sql = dt0.Rows[0]["sSql"].ToString();              
                dc = dt0.Rows[0]["sImageFields"].ToString();
                // The folder passed here is the one deleteExpiredFile prunes and whose URL prefix
                // is used to build the report link below.
                PrintJson  printObj = new PrintJson(Server.MapPath("/fastreportTemp"), "");

                printObj.ReportValue= pbjson;
                // With an empty sSql no statement runs at all, including the appended company
                // query.
                if (sql.Length > 0)
                {

                    // sSql is a list of statements separated by ';', each either "select ..." or
                    // "name:select ...". A ';' therefore cannot occur inside a statement, and the
                    // SQL part is only the text between the first and second colon.
                    string[] arrySql = sql.Split(';');
                    string[] arryDc = { };
                    if (dc != "")
                    {
                        arryDc = dc.Split(';');
                    }


                    List<string> listArry = arrySql.ToList();
                    // The company query always becomes the last statement. E.g. "head:select
                    // a;select b" yields the names head, DataSet1 and thisCompany, with indexes 0,
                    // 1 and 2.
                    listArry.Add("thisCompany:select * from vwbscDataThisCompanyInfo");
                    arrySql = listArry.ToArray();
                    for (int i=0;i<arrySql.Length;i++)
                    {
                        string setSetName = "";
                        string setSql = "";
                        // A fresh list per statement keeps its @p0, @p1, ... numbering aligned
                        // with the values passed to getTableData for that statement alone.
                        List<object> sqlParms = new List<object>();
                        if (arrySql[i].Split(':').Length == 1)
                        {
                            setSetName = "DataSet" + i.ToString();
                            setSql = arrySql[i].Replace("\n", " ");
                        }
                        else
                        {
                            setSetName = arrySql[i].Split(':')[0];
                            setSql = arrySql[i].Split(':')[1].Replace("\n", " ");
                        }
                        // key falls back to "1" when the URL has none. In that case {key} is
                        // replaced by the literal 1 rather than a parameter, while the user name
                        // is always bound.
                        key = "1";
                        if (Request["key"] == null)
                        {
                            setSql = SetSqlParm(setSql.Replace("{key}", "1"), "userid", System.Web.HttpContext.Current.User.Identity.Name, sqlParms);

                        }
                        else
                        {
                            key = Request["key"].ToString();
                            // Binds key first and user name second. E.g. "where id='{key}' and
                            // u={userid}" with key "A01" becomes "where id=@p0 and u=@p1" with
                            // values ["A01", user name].
                            setSql = SetSqlParm(SetSqlParm(setSql, "key", key, sqlParms), "userid", System.Web.HttpContext.Current.User.Identity.Name, sqlParms);
                        }


                        string filters;
                        // Without a filters value the condition is "1=1"; otherwise FilterToSql
                        // appends its constants to the same list after key and user name, so their
                        // @pN numbers continue from there.
                        filters = (Request["filters"] == null) ? "1=1" : FilterToSql(Request["filters"].ToString(), sqlParms);

                        // Requires a bscDataBill row for the form; with none, Rows[0] throws and
                        // the catch turns the message into an alert. The lookup is repeated for
                        // every statement.
                        DataTable ds3 = helper.getTableData("select sTableName,sFieldKey,iQuery from bscDataBill where iFormID='" + EscapeSqlText(iformid) + "'");
                        string tableName = ds3.Rows[0][0].ToString();
                        string fieldKey = ds3.Rows[0][1].ToString();

                        DataTable ds4 = new DataTable();
                        if (ds3.Rows[0]["iQuery"].ToString() == "1") //如果以url key 查询
                            ds4 = helper.getTableData($"select * from {tableName} where {fieldKey}='{EscapeSqlText(key.Split(',')[0])}'");

                        // {condition} is expanded before the placeholder loop, so the filter text
                        // is already present and contains only @pN names, not braces.
                        setSql = setSql.Replace("{condition}", filters);
                        // Resolves remaining placeholders left to right by the first '{' and first
                        // '}'. A pb_ URL value wins, then a same-named column of the looked-up
                        // record, otherwise the placeholder is deleted. Each pass removes every
                        // occurrence of that name, so the loop ends. An unmatched '{' stops it.
                        while (setSql.IndexOf("{") > -1)
                        {

                            int position1 = setSql.IndexOf("{");
                            int position2 = setSql.IndexOf("}");
                            if (position2 == -1) { break; }

                            string parmName = setSql.Substring(position1 + 1, position2 - position1 - 1);

                            // The request value is URL-decoded once more here; e.g.
                            // pb_dept=S%2520A arrives as "S%20A" and becomes "S A" before being
                            // bound.
                            string parmValue = (Request["pb_" + parmName] == null) ? "" : Server.UrlDecode(Request["pb_" + parmName].ToString());
                            if (Request["pb_" + parmName] != null)
                            {
                                setSql = SetSqlParm(setSql, parmName, parmValue, sqlParms);
                            }
                            else if (ds4.Columns.Contains(parmName))
                            {
                                // The column exists but no record matched the key, so the
                                // placeholder is dropped and leaves empty text in the SQL.
                                if (ds4.Rows.Count > 0)
                                {
                                    setSql = SetSqlParm(setSql, parmName, ds4.Rows[0][parmName].ToString(), sqlParms);
                                }
                                else
                                {
                                    setSql = setSql.Replace("{" + parmName + "}", "");
                                }
                            }
                            else
                            {
                                setSql = setSql.Replace("{" + parmName + "}", "");
                            }


                        }
                        // The value list order matches the @pN indexes created while rewriting,
                        // which is why the list is passed as an array exactly as built.
                        DataTable ds = helper.getTableData(setSql, sqlParms.ToArray());
                        printObj.AddPrintDataTable(ds);
                        // Only statement indexes 0 to 5 receive a data set name on PrintJson; a
                        // table at index 6 or later is still added but gets no SetDataSetName
                        // call.
                        switch (i)
                        {
                            case 0:
                                printObj.SetDataSetName1(setSetName);
                                break;
                            case 1:
                                printObj.SetDataSetName2(setSetName);
                                break;
                            case 2:
                                printObj.SetDataSetName3(setSetName);
                                break;
                            case 3:
                                printObj.SetDataSetName4(setSetName);
                                break;
                            case 4:
                                printObj.SetDataSetName5(setSetName);
                                break;
                            case 5:
                                printObj.SetDataSetName6(setSetName);
                                break; 
                        }

                        // sImageFields entries are separated by ';' and read "set:field1,field2"
                        // or just "field1,field2". A bare entry is matched to the name DataSet
                        // plus its own position in sImageFields, and only the first matching entry
                        // is used.
                        if (arryDc.Length > 0)
                        {
                            for (int j = 0; j < arryDc.Length; j++)
                            {
                                string[] dcName = arryDc[j].Split(':');
                                string arrydcsetname = "";
                                string previewDcNameSet = "";
                                if (dcName.Length == 1)
                                {
                                    arrydcsetname = "DataSet" + j.ToString();
                                    previewDcNameSet = dcName[0];
                                }
                                else
                                {
                                    arrydcsetname = dcName[0];
                                    previewDcNameSet = dcName[1];
                                }
                                if (arrydcsetname == setSetName)
                                {
                                    string[] FieldNameList= previewDcNameSet.Split(',');
                                    for(int x=0;x< FieldNameList.Length; x++)
                                    {
                                        // Each picture field becomes a picture table linked to
                                        // data set number i + 1. The uploaded-images folder is the
                                        // base for resolving the field values.
                                        printObj.AddPictureTableToPrint(FieldNameList[x], ds, i + 1, FieldNameList[x], Server.MapPath("/Base/imageUpload/images/"));
                                    }
                                    break;
                                }
                            }
                        }

                        if (setSetName == "thisCompany")
                        {
                            // The company statement's sLogo column feeds a picture table named
                            // thisCompanyLogo, using files under the company logo folder.
                            printObj.AddPictureTableToPrint("thisCompanyLogo", ds, i + 1, "sLogo", Server.MapPath("/images/companyLogo/"));
                        }

                    }
                }

                // When the definition row has iDataSourceFromList set to "1", a JSON file named by
                // FormListFileName under /ExcelTmp is added as an extra table called dataExtra.
                if ((dt0.Columns.Contains("iDataSourceFromList")) && (dt0.Rows[0]["iDataSourceFromList"].ToString() == "1"))
                {
                    string strListFileName;
                    strListFileName = (Request["FormListFileName"] == null) ? "" : Request["FormListFileName"].ToString();
                    if (strListFileName != "")
                    {
                        string filename;
                        filename = "/ExcelTmp/" + strListFileName + ".json";
                        // Lines are joined with no separator, so the JSON must not depend on line
                        // breaks.
                        StreamReader str = File.OpenText(Server.MapPath(filename));
                        StringBuilder sb = new StringBuilder();
                        string line = null;
                        while ((line = str.ReadLine()) != null)
                        {
                            sb.Append(line);
                        }
                        str.Close();
                        // Every space is removed, inside string values too; e.g. "New York" in the
                        // file arrives as "NewYork".
                        string value = sb.Replace(" ", "").ToString();
                        DataTable dataExtra = JsonConvert.DeserializeObject<DataTable>(value);
                        dataExtra.TableName = "dataExtra";
                        printObj.AddPrintDataTable(dataExtra);
                    }
                }

                // Fixed at 1, so the copy loop below produces exactly one report URL.
                int iCopies = 1;

                // Registration data is handed to PrintJson before any report is produced.
                printObj.CheckRegister("样例单位", "REGISTRATION-KEY-PLACEHOLDER");
                string host = Request.Url.Host;
                int port = Request.Url.Port;
                string appPath = Request.ApplicationPath;
                string siteRoot = host + ":" + port + appPath;
                string serverLocalUrl = "http://" + siteRoot + "Base/Handler/PbHandler.ashx";

                // The three callback URLs differ only in the from value, so the handler can tell
                // them apart while receiving the same record, form, user and key.
                printObj.SetPostUrl(string.Format("{0}?from=posturl&irecno={1}&iformid={2}&userid={3}&key={4}", serverLocalUrl, irecno, iformid, userid, key));
                printObj.SetPageSetUrl(string.Format("{0}?from=pageseturl&irecno={1}&iformid={2}&userid={3}&key={4}", serverLocalUrl, irecno, iformid, userid, key));
                printObj.SetPrintUrl(string.Format("{0}?from=printurl&irecno={1}&iformid={2}&userid={3}&key={4}", serverLocalUrl, irecno, iformid, userid, key));

                // A printer name is only passed in print mode; a missing printer parameter passes
                // an empty string.
                if (otype == "print")
                {
                    string printer;
                    printer = (Request["printer"] == null) ? "" : Request["printer"].ToString();
                    printObj.SetPrinter(printer);
                }

                StringBuilder printUrls = new StringBuilder();
                for (int i = 0; i < iCopies; i++)
                {
                    // Each copy contributes the scheme marker followed by the Base64 form of the
                    // report file URL; the final redirect adds the scheme once more in front of
                    // this buffer.
                    printUrls.Append("TorreTorPrint:");
                    string reportFile = "";
                    if (otype == "show")
                    {
                        reportFile = printObj.ShowReport();
                    }
                    else if (otype == "design")
                    {
                        reportFile = printObj.DesignReport();
                    }
                    else if (otype == "print")
                    {
                        reportFile = printObj.PrintReport();

                        // After a print, an optional stored procedure named in the definition row
                        // runs with the form id, key, user name and the number 1. The three text
                        // values have their quotes doubled.
                        string afterPrintStoredProcedure = dt0.Rows[0]["sAfterPrintStoredProcedure"].ToString();
                        if (!string.IsNullOrEmpty(afterPrintStoredProcedure)) {
                            helper.commExec($"exec {afterPrintStoredProcedure} '{EscapeSqlText(iformid)}','{EscapeSqlText(key)}','{EscapeSqlText(userid)}',1 ");
                        }
                    }
                    string tmpImgUrl = "http://" + siteRoot + "fastreportTemp/";
                    string reportUrl = tmpImgUrl + reportFile;
                    printUrls.Append(PrintFunction.EnBase64(reportUrl));
                }

                // Runs on every successful load, so report files older than ten minutes are
                // removed before the new link is opened.
                deleteExpiredFile();
                ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>window.location.href=\"TorreTorPrint:" + printUrls.ToString() + "\";</script>");
            }
            else
            {
                string msg = "报表定义不存在！";
                ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>alert(\"" + msg + "\")</script>");
            }

        }
        catch (Exception ex)
        {
            // The message is flattened to one line and JavaScript-encoded so it fits inside the
            // double-quoted alert argument.
            string msg = HttpUtility.JavaScriptStringEncode(ex.Message.Replace("\r\n", " ").Replace("\n", " "));
            ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>alert(\"" + msg + "\")</script>");
        }


    }
    #endregion


    #region loadOldPb
    /// <summary>
    /// Builds, rather than a PrintJson object, one inline script that creates the ActiveX print
    /// object on window.onload. It passes that object the template, the parameter name and value
    /// lists, and six XML rowset arguments, and writes the script straight into the response.
    /// </summary>
    private void loadOldPb() {



        string userid;
        userid = System.Web.HttpContext.Current.User.Identity.Name;
        if (Request["iformid"] == null && userid != "master")
        {
            ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>alert('对不起，你没有权限访问此页面！')</script>");
            return;
        }


        try
        {
            String iformid;
            String key;

            iformid = Request["iformid"].ToString();
            key = "";

            User us = new User(System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString);
            DataTable rightList = us.getUserFormRight(iformid, userid);
            DataRow[] rights = rightList.Select("sRightName='fprint'");
            if (rights.Length == 0)
            {
                ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>alert('对不起，你没有权限访问此页面！')</script>");
                return;
            }


            string strConn;
            string otype;
            string irecno;
            String pbstr;

            string dataSetXmls;
            string savePictureScript;
            string addPictureScript;
            string masterOptionsScript;

            string setDataSource = "";

            // Names and values are kept as two parallel lists joined by the two-character
            // separator "`~", trimmed once at the end.
            string pParmNames = "";
            string pParmValues = "";

            strConn = System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;

            otype = (Request["otype"] == null) ? "show" : Request["otype"].ToString();

            irecno = (Request["irecno"] == null) ? "0" : Request["irecno"].ToString();

            pbstr = "";
            dataSetXmls = "";
            savePictureScript = "";
            addPictureScript = "";
            masterOptionsScript = "";


            SqlQueryObject sqlQ1;
            sqlQ1 = new SqlQueryObject("pbReportData", "*", true);
            // The filter compares iRecNo with the raw irecno text, without the integer parsing
            // that loadPb does.
            sqlQ1.Filters.Add(new SqlFilter("iRecNo", "=", irecno));
            DataTable ds1 = sqlQ1.SqlQueryExec(strConn)[0];
            if (ds1.Rows.Count > 0)
            {
                pbstr = ds1.Rows[0]["sPbStr"].ToString();


                // sParms entries read "name:value" separated by ';'; a bare entry adds an empty
                // name. E.g. "title:Sales;X" gives names "title`~" and values "Sales`~X" after
                // trimming.
                string sParms = ds1.Rows[0]["sParms"].ToString();
                if (sParms.Length > 0)
                {
                    string[] arrParms = sParms.Split(';');
                    foreach (string sParm in arrParms)
                    {
                        string parmName = "";
                        string parmValue = "";
                        if (sParm.Split(':').Length == 1)
                        {
                            parmValue = sParm;
                        }
                        else
                        {
                            parmName = sParm.Split(':')[0];
                            parmValue = sParm.Split(':')[1];
                        }
                        pParmNames = pParmNames + parmName + "`~";
                        pParmValues = pParmValues + parmValue + "`~";
                    }
                }

                // Query-string keys starting with "pb_" are added after the sParms entries with
                // the prefix stripped; e.g. pb_dept=7 adds name "dept" and value "7".
                foreach (string parmName in Request.QueryString.Keys)
                {
                    if (!string.IsNullOrEmpty(parmName) && parmName.StartsWith("pb_"))
                    {
                        pParmNames = pParmNames + parmName.Substring(3, parmName.Length - 3) + "`~";
                        pParmValues = pParmValues + Request.QueryString[parmName] + "`~";
                    }
                }
                // Drops the trailing "`~" that every appended entry leaves behind.
                if (pParmNames.Length > 0)
                {
                    pParmNames = pParmNames.Remove(pParmNames.Length - 2, 2);
                }

                if (pParmValues.Length > 0)
                {
                    pParmValues = pParmValues.Remove(pParmValues.Length - 2, 2);
                }

                int tableCount = 0;
                string sData = ds1.Rows[0]["sSql"].ToString();
                string dc = ds1.Rows[0]["sImageFields"].ToString();


                if (sData.Length > 0)
                {
                    string[] multiSQL = sData.Split(';');
                    // tableCount counts only sSql statements, since no company query is appended
                    // here; it decides where dataExtra goes and how many empty arguments pad the
                    // call.
                    tableCount = multiSQL.Length;

                    string[] arrydc = { };
                    if (dc != "")
                    {
                        arrydc = dc.Split(';');
                    }

                    for (int i = 0; i < multiSQL.Length; i++)
                    {

                        string setSetName = "";
                        string setSql = "";
                        List<object> sqlParms = new List<object>();

                        if (multiSQL[i].Split(':').Length == 1)
                        {
                            setSetName = "DataSet" + i.ToString();
                            setSql = multiSQL[i].Replace("\n", " ");
                        }
                        else
                        {
                            setSetName = multiSQL[i].Split(':')[0];
                            setSql = multiSQL[i].Split(':')[1].Replace("\n", " ");
                        }

                        if (setSetName != "")
                        {

                            // Slots are numbered from 1, so statement i becomes DataSetName(i+1);
                            // only the first six statements get a slot.
                            switch (i+1)
                            {
                                case 1:
                                    setDataSource = setDataSource + "ObjPrintMange.DataSetName1='" + setSetName + "';";
                                    break;
                                case 2:
                                    setDataSource = setDataSource + "ObjPrintMange.DataSetName2='" + setSetName + "';";
                                    break;
                                case 3:
                                    setDataSource = setDataSource + "ObjPrintMange.DataSetName3='" + setSetName + "';";
                                    break;
                                case 4:
                                    setDataSource = setDataSource + "ObjPrintMange.DataSetName4='" + setSetName + "';";
                                    break;
                                case 5:
                                    setDataSource = setDataSource + "ObjPrintMange.DataSetName5='" + setSetName + "';";
                                    break;
                                case 6:
                                    setDataSource = setDataSource + "ObjPrintMange.DataSetName6='" + setSetName + "';";
                                    break;
                            }

                        }

                        key = "1";
                        if (Request["key"] == null)
                        {
                            setSql= SetSqlParm(setSql.Replace("{key}", "1"), "userid", System.Web.HttpContext.Current.User.Identity.Name, sqlParms);

                        }
                        else
                        {
                            key= Request["key"].ToString();
                            setSql = SetSqlParm(SetSqlParm(setSql, "key", key, sqlParms), "userid", System.Web.HttpContext.Current.User.Identity.Name, sqlParms);
                        }


                        string filters;
                        filters = (Request["filters"] == null) ? "1=1" : FilterToSql(Request["filters"].ToString(), sqlParms);
                        SqlQueryObject sqlQ3;
                        sqlQ3 = new SqlQueryObject("bscDataBill", "sTableName,sFieldKey,iQuery", true);
                        sqlQ3.Filters.Add(new SqlFilter("iFormID", "=", iformid));
                        DataTable ds3 = sqlQ3.SqlQueryExec(strConn)[0];
                        string tableName = ds3.Rows[0][0].ToString();
                        string fieldKey = ds3.Rows[0][1].ToString();

                        DataTable ds4 = new DataTable();
                        if (ds3.Rows[0]["iQuery"].ToString() == "1") //如果以url key 查询
                        {
                            SqlQueryObject sqlQ4 = new SqlQueryObject(tableName, "*", true);
                            sqlQ4.Filters.Add(new SqlFilter(fieldKey, "=", key.Split(',')[0]));
                            ds4 = sqlQ4.SqlQueryExec(strConn)[0];
                        }


                        setSql = setSql.Replace("{condition}", filters);
                        while (setSql.IndexOf("{") > -1 )
                        {

                            int position1 = setSql.IndexOf("{");
                            int position2 = setSql.IndexOf("}");
                            if (position2 == -1) { break; }

                            string parmName = setSql.Substring(position1 + 1, position2 - position1 - 1);

                            string parmValue = (Request["pb_" + parmName] == null) ? "" : Server.UrlDecode(Request["pb_" + parmName].ToString());
                            if (Request["pb_" + parmName] != null)
                            {
                                setSql = SetSqlParm(setSql, parmName, parmValue, sqlParms);
                            }
                            else if (ds4.Columns.Contains(parmName))
                            {
                                if (ds4.Rows.Count > 0)
                                {
                                    setSql = SetSqlParm(setSql, parmName, ds4.Rows[0][parmName].ToString(), sqlParms);
                                }
                                else
                                {
                                    setSql = setSql.Replace("{" + parmName + "}", "");
                                }
                            }
                            else
                            {
                                setSql = setSql.Replace("{" + parmName + "}", "");
                            }                         


                        }
                        SqlQueryExec sqlE = new SqlQueryExec(setSql, sqlParms.ToArray());
                        DataTable ds = sqlE.SqlQueryComm(strConn);
                        // Each table is wrapped in single quotes and followed by a comma, forming
                        // one argument of the later report call.
                        dataSetXmls = dataSetXmls + "'" + TableToXml(ds) + "',";


                        if (arrydc.Length > 0)
                        {
                            for (int j = 0; j < arrydc.Length; j++)
                            {
                                string[] dcName = arrydc[j].Split(':');
                                string arrydcsetname = "";
                                string previewDcNameSet = "";
                                if (dcName.Length == 1)
                                {
                                    arrydcsetname = "DataSet" + j.ToString();
                                    previewDcNameSet= dcName[0];
                                }
                                else
                                {
                                    arrydcsetname = dcName[0];
                                    previewDcNameSet = dcName[1];
                                }
                                if (arrydcsetname == setSetName)
                                {
                                    string[] FieldNameList = previewDcNameSet.Split(',');
                                    for (int x = 0; x < FieldNameList.Length; x++)
                                    {
                                        // Picture file contents are embedded by SavePictureFile
                                        // calls, and AddPicturePrint ties the field to data set
                                        // number i + 1.
                                        savePictureScript = savePictureScript + TablePictureToStr(ds, FieldNameList[x]);
                                        addPictureScript = addPictureScript + "ObjPrintMange.AddPicturePrint('" + FieldNameList[x] + "', 1, '" + FieldNameList[x] + "','" + (i + 1) + "', 1 );";
                                    }
                                    break;
                                }
                            }
                        }



                    }                 
                }


                if ((ds1.Columns.Contains("iDataSourceFromList"))&&(ds1.Rows[0]["iDataSourceFromList"].ToString()== "1"))
                {
                    string strListFileName;
                    strListFileName = (Request["FormListFileName"] == null) ? "" : Request["FormListFileName"].ToString();
                    if (strListFileName != "")
                    {
                        string filename;
                        filename = "/ExcelTmp/" + strListFileName+".json" ;
                        StreamReader str = File.OpenText(Server.MapPath(filename));
                        StringBuilder sb = new StringBuilder();
                        string line = null;
                        while ((line = str.ReadLine()) != null)
                        {
                            sb.Append(line);
                        }
                        str.Close();
                        string value = sb.Replace(" ", "").ToString();
                        DataTable dataExtra = JsonConvert.DeserializeObject<DataTable>(value);
                        dataExtra.TableName = "dataExtra";
                        // dataExtra takes the slot right after the last statement; e.g. with two
                        // statements it becomes DataSetName3.
                        setDataSource = setDataSource + "ObjPrintMange.DataSetName" + (tableCount + 1).ToString() + "='dataExtra';";
                        dataSetXmls = dataSetXmls + "'" + TableToXml(dataExtra) + "',";
                        tableCount = tableCount + 1;


                    }
                }




                if (dataSetXmls.Length > 0)
                {
                    // Pads the argument list to six with empty strings and removes the last comma;
                    // e.g. with tableCount 2 there are two XML arguments and four ''. With more
                    // than six tables no padding is added.
                    for (int i = 0; i < 6 - tableCount; i++)
                    {
                        dataSetXmls = dataSetXmls + "'',";
                    }

                    dataSetXmls = dataSetXmls.Remove(dataSetXmls.Length - 1, 1);

                }               



                //设置主从关系串
                if (ds1.Rows[0]["sLinkField"].ToString().Length > 0)
                {
                    string strMaster;
                    string strDetial;
                    // sLinkField must read "master,detail" with at least one comma. The master
                    // field is emitted quoted and the detail part is inserted as written,
                    // unquoted.
                    strMaster = ds1.Rows[0]["sLinkField"].ToString().Split(',')[0];
                    strDetial = ds1.Rows[0]["sLinkField"].ToString().Split(',')[1];
                    masterOptionsScript = "ObjPrintMange.MasterOptions(1, '" + strMaster + "', " + strDetial + " );";

                }

                //读取数据库库存图片
                                 
                if (ds1.Rows[0]["sImg"].ToString().Length > 0)
                {
                    // sImg entries read "sql,field" separated by ';'. The SQL part ends at the
                    // first comma, and the first column of every row it returns is taken as a
                    // virtual file path.
                    string simg = ds1.Rows[0]["sImg"].ToString();
                    string[] arraysimgs = simg.Split(';');

                    for (int i=0;i< arraysimgs.Length;i++)
                    {
                        string getsingleimage = "";
                        List<object> imgParms = new List<object>();

                        // Outside design mode a key parameter is required here, because
                        // Request["key"] is read without a null check.
                        if (otype != "design")
                        {
                            getsingleimage = SetSqlParm(arraysimgs[i].Split(',')[0], "key", Request["key"].ToString(), imgParms);
                        }
                        else
                        {
                            if (Request["key"] == null)
                            {
                                getsingleimage = arraysimgs[i].Split(',')[0].Replace("{key}", "1");
                            }
                            else
                            {
                                getsingleimage = SetSqlParm(arraysimgs[i].Split(',')[0], "key", Request["key"].ToString(), imgParms);
                            }
                        }
                        string fieldname = arraysimgs[i].Split(',')[1];
                        SqlQueryExec sqlQ3 = new SqlQueryExec(getsingleimage, imgParms.ToArray());
                        DataTable dd = sqlQ3.SqlQueryComm(strConn);

                        for (int j=0;j< dd.Rows.Count;j++)
                        {
                            string fileName = "";
                            string filePath = dd.Rows[j][0].ToString();
                            // The file name is the text after the last '/', or else after the last
                            // '\'; a path with neither separator gives an empty name.
                            if (filePath.LastIndexOf("/")>-1)
                            {
                                fileName = filePath.Substring(filePath.LastIndexOf("/")+1, filePath.Length-filePath.LastIndexOf("/") - 1);
                            }
                            else if (filePath.LastIndexOf("\\") > -1)
                            {
                                fileName = filePath.Substring(filePath.LastIndexOf("\\") + 1, filePath.Length - filePath.LastIndexOf("\\") - 1);
                            }
                            string singleImgStr= FileToString(dd.Rows[j][0].ToString());

                            savePictureScript = savePictureScript + "ObjPrintMange.SavePictureFile('" + fileName + "' , '" + singleImgStr + "' );";

                            // Only the very first image (entry 0, row 0) is added with a final
                            // argument of 1; every other image gets 0.
                            if (i==0 && j == 0)
                            {
                                addPictureScript = addPictureScript + "ObjPrintMange.AddPicturePrint('imgobj" + i + j + "', 0, '" + fileName + "','1', 1 );";
                            }
                            else
                            {
                                addPictureScript = addPictureScript + "ObjPrintMange.AddPicturePrint('imgobj" + i + j + "', 0, '" + fileName + "','1', 0 );";
                            }




                        }

                    }

                }



                string printcopies;
                printcopies =  (Request.QueryString["copies"] == null) ? "1" : Request.QueryString["copies"].ToString();

                int iCopies = 1;
                try
                {
                    // A non-numeric copies value throws in Convert.ToInt32 and is caught, leaving
                    // one copy.
                    iCopies = Convert.ToInt32(printcopies);
                }
                catch
                {
                    iCopies = 1;
                }

                StringBuilder sBuffer = new StringBuilder();
                string host = Request.Url.Host;
                int port = Request.Url.Port;
                string appPath = Request.ApplicationPath;
                string siteRoot = host + ":" + port + appPath;



                string serverLocalUrl = "http://" + siteRoot+"Base/Handler/PbHandler.ashx";

                // If creating the object fails, the user is offered the installer and the script
                // stops. The installed control's Version string is then compared with a fixed
                // version string as text, and an older control stops the script with an upgrade
                // prompt.
                sBuffer.Append("<script language='javascript'>window.onload = function() { try { var ObjPrintMange =  new ActiveXObject('WebPrint.WebPrintUnit'); } catch(e) { if( confirm('打印控件未安装，现在下载吗?') ) { window.location='/PrintActivex.exe'; } return; } var OldVersion=ObjPrintMange.Version; NewVerion='5.0(2011-08-01)'; if(OldVersion < NewVerion) { ObjPrintMange = null; alert('打印控件需升级。请先进行下载，下载后关闭IE，然后安装升级版。'); window.location='/PrintActivex.exe'; return;  } ");
                sBuffer.Append(" ObjPrintMange.CheckReg('示例单位', 'REGISTRATION-CODE-PLACEHOLDER'); ");
                sBuffer.Append(" ObjPrintMange.PrintURL='" + serverLocalUrl + "?from=printurl&irecno=" + irecno + "'; ");
                sBuffer.Append(" ObjPrintMange.PageSetURL='" + serverLocalUrl + "?from=pageseturl&irecno=" + irecno + "'; ");
                sBuffer.Append(" ObjPrintMange.PostURL='" + serverLocalUrl + "?from=posturl&irecno=" + irecno + "'; ");
                // Empty sMargin means 10 on every side; otherwise it must hold four
                // comma-separated numbers in the order left, right, top, bottom.
                if (ds1.Rows[0]["sMargin"].ToString() == "")
                {
                    sBuffer.Append(" ObjPrintMange.LeftMargin=10;");
                    sBuffer.Append(" ObjPrintMange.RightMargin=10;");
                    sBuffer.Append(" ObjPrintMange.TopMargin=10;");
                    sBuffer.Append(" ObjPrintMange.BottomMargin=10;");
                }
                else
                {
                    string[] margin = ds1.Rows[0]["sMargin"].ToString().Split(',');
                    sBuffer.Append(" ObjPrintMange.LeftMargin=" + margin[0] + ";");
                    sBuffer.Append(" ObjPrintMange.RightMargin=" + margin[1] + ";");
                    sBuffer.Append(" ObjPrintMange.TopMargin=" + margin[2] + ";");
                    sBuffer.Append(" ObjPrintMange.BottomMargin=" + margin[3] + ";");
                }


                // Pictures are saved and registered before the data set names and report calls, so
                // the control already has them when the report runs.
                if (savePictureScript.Length > 0)
                {
                    sBuffer.Append(savePictureScript);
                }
                if (addPictureScript.Length > 0)
                {
                    sBuffer.Append(addPictureScript);
                }

                sBuffer.Append( setDataSource);

                if (otype == "print")
                {
                    string printer;
                    printer = (Request["printer"] == null) ? "" : Request["printer"].ToString();
                    sBuffer.Append(" ObjPrintMange.Printer='" + printer + "';");
                }


                // Each copy repeats one report call with the template, parameter names, parameter
                // values and the six rowset arguments; the template goes inside single quotes as
                // stored.
                for (int i=0;i< iCopies;i++)
                {
                    if (otype=="show")
                    {
                        sBuffer.Append("ObjPrintMange.ShowReport('");
                    }
                    else if (otype == "design")
                    {
                        sBuffer.Append("ObjPrintMange.DesignReport('");
                    }
                    else if (otype == "print")
                    {
                        sBuffer.Append("ObjPrintMange.PrintReport('");
                    }
                    
                    sBuffer.Append(pbstr + "' , '");
                    sBuffer.Append(pParmNames + "', '");
                    sBuffer.Append(pParmValues + "', ");
                    sBuffer.Append(dataSetXmls + ");");
                }


                if (masterOptionsScript.Length > 0)
                {
                    sBuffer.Append( masterOptionsScript);
                }

                sBuffer.Append("ObjPrintMange = null; } </script>");

                

                // TableToXml writes indented XML with line breaks. Removing newlines keeps each
                // single-quoted rowset argument on one line, so the generated script stays a valid
                // string literal.
                sBuffer = sBuffer.Replace(Environment.NewLine, string.Empty);

                Response.Write(sBuffer.ToString());


            }

        }
        catch (Exception ex)
        {
            string msg = HttpUtility.JavaScriptStringEncode(ex.Message.Replace("\r\n", " ").Replace("\n", " "));
            ClientScript.RegisterStartupScript(this.GetType(), "error", "<script>alert(\"" + msg + "\")</script>");
        }
        

    }
    #endregion


    #region 将DataTable转换为XML文件
    /// <summary>
    /// Writes a rowset-style XML text: an s:Schema listing one s:AttributeType per column of a
    /// supported type, followed by rs:data with one z:row per data row. Columns of other types,
    /// such as byte arrays, are left out of both parts.
    /// </summary>
    private string TableToXml(System.Data.DataTable DtTable)
    {
        StringBuilder sb = new StringBuilder();
        System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
        settings.Indent = true;
        settings.OmitXmlDeclaration = true;
        using (System.Xml.XmlWriter writer = XmlWriter.Create(sb, settings))
        {
            writer.WriteStartElement("xml");
            // These calls declare the s, dt, rs and z prefixes with the values given; the elements
            // below rely on those prefixes.
            writer.WriteAttributeString("xmlns", "s", null, "u");
            writer.WriteAttributeString("xmlns", "dt", null, "u");
            writer.WriteAttributeString("xmlns", "rs", null, "u");
            writer.WriteAttributeString("xmlns", "z", null, "#R");
            writer.WriteStartElement("s", "Schema", null);
            writer.WriteAttributeString("id", "RowsetSchema");
            writer.WriteStartElement("s", "ElementType", null);
            writer.WriteAttributeString("name", "row");
            writer.WriteAttributeString("content", "eltOnly");
            writer.WriteAttributeString("rs", "updatable", null, "true");
            foreach (DataColumn dc in DtTable.Columns)
            {
                if (dc.DataType.Name == "Int64" || dc.DataType.Name == "Boolean" || dc.DataType.Name == "String" || dc.DataType.Name == "DateTime" || dc.DataType.Name == "Decimal" || dc.DataType.Name == "Double" || dc.DataType.Name == "Int32" || dc.DataType.Name == "Single" || dc.DataType.Name == "Int16" || dc.DataType.Name == "Byte")
                {
                    writer.WriteStartElement("s", "AttributeType", null);
                    writer.WriteAttributeString("name", dc.ColumnName);
                    // rs:number is the column's position in the table plus one, so numbering still
                    // follows the table even where unsupported columns are skipped.
                    writer.WriteAttributeString("rs", "number", null, (dc.Ordinal + 1).ToString());
                    writer.WriteAttributeString("rs", "nullable", null, "true");
                    writer.WriteAttributeString("rs", "maydefer", null, "true");
                    writer.WriteAttributeString("rs", "writeunknown", null, "true");
                    writer.WriteAttributeString("rs", "basetable", null, DtTable.TableName);
                    writer.WriteAttributeString("rs", "basecolumn", null, dc.ColumnName);
                    if (dc.DataType.Name == "Int64")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "i8");
                        writer.WriteAttributeString("dt", "maxLength", null, "8");
                        writer.WriteEndElement();

                    }
                    else if (dc.DataType.Name == "Boolean") 
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "boolean");
                        writer.WriteAttributeString("dt", "maxLength", null, "2");
                        writer.WriteEndElement();
                    }
                    else if (dc.DataType.Name == "String")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "string");
                        // String columns report their MaxLength, which stays -1 for a column with
                        // no length limit.
                        writer.WriteAttributeString("dt", "maxLength", null, dc.MaxLength.ToString());
                        writer.WriteEndElement();
                    }
                    else if (dc.DataType.Name == "DateTime")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "dateTime");
                        writer.WriteAttributeString("dt", "maxLength", null, "16");
                        writer.WriteEndElement();
                    }
                    else if (dc.DataType.Name == "Decimal")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "number");
                        writer.WriteAttributeString("dt", "maxLength", null, "19");
                        writer.WriteEndElement();
                    }
                    else if (dc.DataType.Name == "Double")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "float");
                        writer.WriteAttributeString("dt", "maxLength", null, "8");
                        writer.WriteEndElement();
                    }
                    else if (dc.DataType.Name == "Int32")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "int");
                        writer.WriteAttributeString("dt", "maxLength", null, "4");
                        writer.WriteEndElement();
                    }
                    else if (dc.DataType.Name == "Single")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "r4");
                        writer.WriteAttributeString("dt", "maxLength", null, "4");
                        writer.WriteEndElement();
                    }
                    else if (dc.DataType.Name == "Int16")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "i2");
                        writer.WriteAttributeString("dt", "maxLength", null, "2");
                        writer.WriteEndElement();
                    }
                    else if (dc.DataType.Name == "Byte")
                    {
                        writer.WriteStartElement("s", "datatype", null);
                        writer.WriteAttributeString("dt", "type", null, "ui1");
                        writer.WriteAttributeString("dt", "maxLength", null, "1");
                        writer.WriteEndElement();

                    }
                    writer.WriteEndElement();

                }
            }
            writer.WriteEndElement();
            writer.WriteEndElement();


            writer.WriteStartElement("rs", "data", null);
            foreach (DataRow dr in DtTable.Rows)
            {
                writer.WriteStartElement("z", "row", null);
                foreach (DataColumn dc in DtTable.Columns)
                {
                    // Null values write no attribute at all, so a missing attribute in a z:row
                    // means null.
                    if (dr.IsNull(dc) == false)
                    {
                        if (dc.DataType.Name == "Int64" || dc.DataType.Name == "Boolean" || dc.DataType.Name == "String" || dc.DataType.Name == "DateTime" || dc.DataType.Name == "Decimal" || dc.DataType.Name == "Double" || dc.DataType.Name == "Int32" || dc.DataType.Name == "Single" || dc.DataType.Name == "Int16" || dc.DataType.Name == "Byte")
                        {
                            if (dc.DataType.Name == "DateTime")
                            {
                                DateTime dt = Convert.ToDateTime(dr[dc]);
                                // Dates are written as year-month-day, then "T", then 24-hour time
                                // to the second; fractional seconds are dropped.
                                string st = dt.ToString("yyyy-MM-dd") + "T" + dt.ToString("HH:mm:ss");                               
                                writer.WriteAttributeString(dc.ColumnName, st);
                            }
                            else
                            {
                                writer.WriteAttributeString(dc.ColumnName, dr[dc].ToString());
                            }
                        }
                    }
                }
                writer.WriteEndElement();

            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        return sb.ToString();
    }
    #endregion


    /// <summary>
    /// Returns a file's bytes as uppercase hexadecimal, two digits per byte, using a 256-entry
    /// lookup table. E.g. bytes 10 and 255 become "0AFF". The name is a virtual path mapped with
    /// Server.MapPath.
    /// </summary>
    private string FileToString(string FileName)
    {
        string[] str = new string[256];
        // Entry 0 is "00" and entries 1 to 15 get a leading zero, so every byte maps to exactly
        // two characters.
        for (int iptr = 0; iptr < 256; iptr++)
        {
            if (iptr == 0)
            {
                str[iptr] = "00";

            }
            else if (iptr < 16)
            {
                str[iptr] = "0" + Convert.ToString(iptr, 16).ToUpper();

            }
            else
            {
                str[iptr] = Convert.ToString(iptr, 16).ToUpper();
            }
        }

        // A missing file yields an empty string rather than an exception, and the caller embeds
        // that empty content.
        if (!System.IO.File.Exists(Server.MapPath(FileName)))
        {
            return "";
        }
        byte[] iVal = System.IO.File.ReadAllBytes(Server.MapPath(FileName));

        StringBuilder s = new StringBuilder();
        for (int i = 0; i < iVal.Length; i++)
        {
            s.Append(str[iVal[i]]);

        }
        return s.ToString();


    }


    /// <summary>
    /// Builds SavePictureFile script calls for every non-blank value of a picture field. Each value
    /// must read "folder`file", with the backtick required, and resolves under the uploaded-images
    /// folder. E.g. "prod`a.png" is read from /Base/imageUpload/images/prod/a.png and saved under
    /// the full value "prod`a.png".
    /// </summary>
    private string TablePictureToStr(System.Data.DataTable DtTable, string PictureFieldName)
    {
        string addPicture = "";
        string fileName;
        string folderName;
        string pictureFileName;
        foreach (DataRow dr in DtTable.Rows)
        {
            fileName = dr[PictureFieldName].ToString().Trim();
            if (fileName != "")
            {
                // A non-blank value without a backtick makes IndexOf return -1, and Substring then
                // throws.
                folderName = fileName.Substring(0, fileName.IndexOf('`'));
                pictureFileName = fileName.Substring(fileName.IndexOf('`') + 1, fileName.Length - fileName.IndexOf('`') - 1);
                string fullPath = "/Base/imageUpload/images/" + folderName + "/" + pictureFileName;
                // Files that do not exist are skipped without any script line.
                if (File.Exists(Server.MapPath(fullPath))) 
                {
                    string singleImgStr= FileToString(fullPath);
                    addPicture = addPicture + "ObjPrintMange.SavePictureFile('" + fileName + "' , '" + singleImgStr + "' );";
                }
                    
            }

        }


        return addPicture;
    }

    /// <summary>
    /// Deletes every file directly inside the report temp folder whose creation time is ten or more
    /// minutes ago; subfolders are not visited.
    /// </summary>
    private void deleteExpiredFile()
    {
        string p = Server.MapPath("/fastreportTemp");
        DirectoryInfo root = new DirectoryInfo(p);
        FileInfo[] files = root.GetFiles();
        foreach (FileInfo f in files)
        {
            DateTime createTime = f.CreationTime;
            TimeSpan age = DateTime.Now - createTime;
            if (age.TotalMinutes >= 10)
            {
                File.Delete(Server.MapPath("/fastreportTemp/" + f.Name));
            }
        }
    }

    private string EscapeSqlText(string value)
    {
        // Doubles single quotes so the text can sit inside a quoted SQL literal, e.g. "it's"
        // becomes "it''s"; null becomes an empty string.
        return value == null ? "" : value.Replace("'", "''");
    }

    //把 sql 中的 {parmName}（连同两侧的引号）换成参数 @pN，值加入 values
    private string SetSqlParm(string sql, string parmName, object value, List<object> values)
    {
        // The value is added once even when the placeholder appears several times or not at all.
        // All occurrences share the same name, e.g. "a='{key}' or b={key}" becomes "a=@p0 or
        // b=@p0". The quoted form is replaced first so its quotes disappear.
        string parm = AddSqlParm(value, values);
        return sql.Replace("'{" + parmName + "}'", parm).Replace("{" + parmName + "}", parm);
    }

    //值加入 values，返回它的参数名 @pN（N 为它在 values 中的位置）
    private string AddSqlParm(object value, List<object> values)
    {
        // The name is the index the value just received; e.g. with two values already present the
        // new one is @p2.
        values.Add(value);
        return "@p" + (values.Count - 1).ToString();
    }

    //客户端传来的过滤条件：只许字段、比较符、and/or/not/like/in/between/is/null、括号、逗号与常量；
    //常量换成参数 @pN，值加入 values；字段后紧跟字段、常量或左括号（函数、子查询）的不接受
    private string FilterToSql(string filters, List<object> values)
    {
        // These words pass through as SQL text and are not treated as field names, so "name is
        // null" is accepted.
        string[] keywords = { "and", "or", "not", "like", "in", "between", "is", "null" };
        StringBuilder sql = new StringBuilder();
        bool afterField = false;
        int end = 0;
        // \G anchors every match at the end of the previous one, so tokens must be contiguous. At
        // the first character no alternative matches, the loop stops and the length check below
        // rejects the input. A string literal may carry an N prefix, which is dropped.
        for (Match m = Regex.Match(filters, @"\G\s*(?:N?'((?:[^']|'')*)'|(-?\d+(?:\.\d+)?)|(\w+(?:\.\w+)?)|(<=|>=|<>|!=|[=<>(),]))\s*"); m.Success; m = m.NextMatch())
        {
            bool literal = m.Groups[1].Success || m.Groups[2].Success;
            // A field is a word not in the keyword list, optionally with one dot as in "t.col";
            // numbers are matched by the literal alternative first.
            bool field = m.Groups[3].Success && Array.IndexOf(keywords, m.Groups[3].Value.ToLower()) < 0;
            // Rejects a field followed by another field, a constant or "(". E.g. "name 'x'" or
            // "getdate()" throws, while "name = 'x'" passes.
            if (afterField && (field || literal || m.Groups[4].Value == "("))
            {
                throw new Exception("过滤条件格式不正确！");
            }
            if (literal)
            {
                // Quoted constants are bound with doubled quotes undone and numbers are bound as
                // text. E.g. "name='a''b' and qty>=5" gives " name = @p0 and qty >= @p1" with
                // values "a'b" and "5".
                sql.Append(" " + AddSqlParm(m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : m.Groups[2].Value, values));
            }
            else
            {
                sql.Append(" " + m.Groups[3].Value + m.Groups[4].Value);
            }
            afterField = field;
            // end records how far the input was consumed, so trailing text that no token matched
            // can be detected.
            end = m.Index + m.Length;
        }
        // An empty filter string matches nothing and returns an empty condition, because end and
        // the length are both zero.
        if (end < filters.Length)
        {
            throw new Exception("过滤条件格式不正确！");
        }
        return sql.ToString();
    }
}
