/*
 * Integration tests drive the running print page over HTTP and check both the HTML it returns and
 * the JSON report file it writes. A class fixture loads data.sql into the database named in the
 * site's web.config and places picture, logo and list files in the web folder. Helpers sign in
 * through a stub login, set the install cookie, follow the Base64 link in the page to the written
 * report, and pick data sets out of it by name. Each test then asserts on the mode, data sets,
 * callback URLs, pictures, or the alert text for refused and failing requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using MySqlConnector;
using Xunit;

// Requests to the site as start.sh runs it (PBPAGE_URL, else http://127.0.0.1:8080/), signed in through the login page.
public class PbPageTests : IClassFixture<PbPageTests.TestData>
{
    static readonly string Site = Environment.GetEnvironmentVariable("PBPAGE_URL") ?? "http://127.0.0.1:8080/";
    /// <summary>
    /// Five parent steps climb from the test build output
    /// (tests/PbPage.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;/) back to the repository
    /// root.
    /// </summary>
    static readonly string Web = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/dataprinthelper/app/Web"));
    /// <summary>
    /// Small marker contents that the picture test compares byte for byte after their Base64 round
    /// trip through the report.
    /// </summary>
    static readonly byte[] Picture = { 1, 2, 3 };
    static readonly byte[] Logo = { 4, 5 };
    /// <summary>
    /// The alert script the page emits when it refuses access.
    /// </summary>
    const string NoRight = "alert('对不起，你没有权限访问此页面！')";

    /// <summary>
    /// xUnit builds this once for the test class and shares it across the class's tests.
    /// </summary>
    public class TestData
    {
        public TestData()
        {
            // The connection string is taken from the first add element in web.config, so the
            // tests seed the site's own database.
            string conn = XDocument.Load(Path.Combine(Web, "web.config")).Descendants("add").First().Attribute("connectionString").Value;
            using (var connection = new MySqlConnection(conn))
            {
                connection.Open();
                // The whole script is sent as one command text, so data.sql can hold several
                // statements.
                new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.sql")), connection).ExecuteNonQuery();
            }
            // The stored picture value orders`a001.png resolves to this file, and the report must
            // carry its bytes.
            WriteWebFile("Base/imageUpload/images/orders/a001.png", Picture);
            WriteWebFile("images/companyLogo/logo.png", Logo);
            // The page reads this file for FormListFileName=pbtest; its single row supplies nQty 2
            // to dataExtra.
            WriteWebFile("ExcelTmp/pbtest.json", Encoding.UTF8.GetBytes("[{\"sBillNo\":\"A001\",\"nQty\":2}]"));
        }

        static void WriteWebFile(string name, byte[] data)
        {
            string path = Path.Combine(Web, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
    }

    static async Task<(HttpClient client, CookieContainer cookies)> SignIn(string user)
    {
        var cookies = new CookieContainer();
        // Redirects are not followed, so the login's 302 can be asserted directly and its session
        // cookie stays in the container.
        var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(Site) };
        // The stub login takes the user name as the password too.
        var login = await client.PostAsync("stubs/login.aspx", new FormUrlEncodedContent(new[] { KeyValuePair.Create("user", user), KeyValuePair.Create("password", user) }));
        Assert.Equal(HttpStatusCode.Found, login.StatusCode);
        return (client, cookies);
    }

    // The page as a signed-in user with the print control installed.
    static async Task<string> Page(string query)
    {
        var (client, cookies) = await SignIn("user1");
        // Without this cookie the page redirects to the installer download instead of writing a
        // report.
        cookies.Add(new Uri(Site), new Cookie("InstallPrintControl", "installed"));
        return await client.GetStringAsync("pbpage.aspx?" + query);
    }

    // The report file that the TorreTorPrint: link points to, fetched without signing in.
    static async Task<JsonElement> Report(string query)
    {
        string body = await Page(query);
        // The captured group is the Base64 of the report file's URL.
        Match link = Regex.Match(body, "window.location.href=\"TorreTorPrint:TorreTorPrint:([^\"]+)\"");
        Assert.True(link.Success, body);
        string url = Encoding.UTF8.GetString(Convert.FromBase64String(link.Groups[1].Value));
        Assert.StartsWith(Site + "fastreportTemp/", url);
        // A fresh client without cookies shows that the temp file is served without a session.
        return JsonDocument.Parse(await new HttpClient().GetStringAsync(url)).RootElement;
    }

    static JsonElement Rows(JsonElement report, string name)
    {
        // Single throws unless exactly one data set has the name, so a missing or duplicated name
        // fails the test.
        return report.GetProperty("DataSets").EnumerateArray().Single(d => d.GetProperty("Name").GetString() == name).GetProperty("Rows");
    }

    static string[] Names(JsonElement report)
    {
        // Names come back in the order the page added its tables.
        return report.GetProperty("DataSets").EnumerateArray().Select(d => d.GetProperty("Name").GetString()).ToArray();
    }

    [Fact]
    public async Task PrintControlIsOfferedUntilItsCookieIsSet()
    {
        var (client, cookies) = await SignIn("user1");
        var first = await client.GetAsync("pbpage.aspx?iformid=100&irecno=1");
        string body = await first.Content.ReadAsStringAsync();
        // The first visit, without the cookie, gets the installer redirect plus a cookie lasting
        // more than nine years.
        Assert.Contains("window.location.href='/PrintActivex.exe'", body);
        Assert.DoesNotContain("TorreTorPrint:", body);
        Cookie cookie = cookies.GetCookies(new Uri(Site))["InstallPrintControl"];
        Assert.True(cookie.Expires > DateTime.Now.AddYears(9));

        var second = await client.GetAsync("pbpage.aspx?iformid=100&irecno=1");
        // The second request sends the cookie back and gets it renewed for ten years; only the day
        // part of expires is compared, in the header's invariant format.
        Assert.Contains(second.Headers.GetValues("Set-Cookie"), c => c.StartsWith("InstallPrintControl=") && c.Contains("expires=" + DateTime.UtcNow.AddYears(10).ToString("ddd, dd MMM yyyy", CultureInfo.InvariantCulture)));
        Assert.Contains("TorreTorPrint:", await second.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ShowWritesTheReportForTheClient()
    {
        string expired = Path.Combine(Web, "fastreportTemp", "expired.json");
        File.WriteAllText(expired, "{}");
        // Eleven minutes old, so the page's cleanup of the temp folder must delete it while the
        // new report is written.
        File.SetLastWriteTime(expired, DateTime.Now.AddMinutes(-11));
        JsonElement report = await Report("iformid=100&irecno=1&key=A001");
        Assert.False(File.Exists(expired));
        Assert.Equal("show", report.GetProperty("Mode").GetString());
        Assert.Equal("REPORT-1", report.GetProperty("Report").GetString());
        // The data sets appear in this order, with main holding the bill found by key.
        Assert.Equal(new[] { "main", "DataSet1", "lines", "thisCompany" }, Names(report));
        Assert.Equal("Acme", Rows(report, "main")[0].GetProperty("sCustomer").GetString());
        Assert.Equal("样例单位", report.GetProperty("RegisterName").GetString());
        // Each callback URL carries irecno, iformid, the signed-in user and key back to the
        // handler, and the three differ only in from.
        Assert.Equal(Site + "Base/Handler/PbHandler.ashx?from=posturl&irecno=1&iformid=100&userid=user1&key=A001", report.GetProperty("PostUrl").GetString());
        Assert.EndsWith("from=pageseturl&irecno=1&iformid=100&userid=user1&key=A001", report.GetProperty("PageSetUrl").GetString());
        Assert.EndsWith("from=printurl&irecno=1&iformid=100&userid=user1&key=A001", report.GetProperty("PrintUrl").GetString());
        // With no printer parameter, Printer stays unset and is serialized as null.
        Assert.Equal(JsonValueKind.Null, report.GetProperty("Printer").ValueKind);
    }

    [Fact]
    public async Task DesignWritesTheReportInDesignMode()
    {
        JsonElement report = await Report("iformid=100&irecno=1&key=A001&otype=design");
        Assert.Equal("design", report.GetProperty("Mode").GetString());
        Assert.Equal("REPORT-1", report.GetProperty("Report").GetString());
    }

    [Fact]
    public async Task PrintWritesTheReportWithItsPrinter()
    {
        // The printer query value arrives URL-decoded.
        JsonElement report = await Report("iformid=100&irecno=1&key=A001&otype=print&printer=Office%20Printer");
        Assert.Equal("print", report.GetProperty("Mode").GetString());
        Assert.Equal("Office Printer", report.GetProperty("Printer").GetString());
    }

    [Fact]
    public async Task RefusesWithoutFormOrPrintRight()
    {
        // Both a request with no iformid and one for form 300, on which user1 is expected to lack
        // the print right, get the refusal alert.
        Assert.Contains(NoRight, await Page("irecno=1"));
        Assert.Contains(NoRight, await Page("iformid=300&irecno=1"));
    }

    [Fact]
    public async Task MissingReportAndFailuresBecomeAlerts()
    {
        // irecno 99 has no report definition; in the quoted-message check below, the pattern
        // allows only non-quote, non-backslash characters or backslash escapes inside the alert
        // string.
        Assert.Contains("alert(\"报表定义不存在！\")", await Page("iformid=100&irecno=99"));
        // the after-print procedure is called with T-SQL's exec, which MariaDB refuses
        Assert.Matches("alert\\(\".*SQL syntax.*\"\\)", await Page("iformid=100&irecno=3&otype=print"));
        // a message with quotes stays one script string
        Assert.Matches("alert\\(\"([^\"\\\\]|\\\\.)*nosuch\\.json([^\"\\\\]|\\\\.)*\"\\)", await Page("iformid=100&irecno=2&FormListFileName=nosuch"));
        // filters may hold conditions only, no function calls
        Assert.Contains("alert(\"过滤条件格式不正确！\")", await Page("iformid=100&irecno=1&key=A001&filters=" + Uri.EscapeDataString("upper(sBillNo)='A002'")));
    }

    [Fact]
    public async Task DatasetsFillTheirPlaceholders()
    {
        // pb_ parameters fill placeholders by name, so pb_sCustomer supplies sCustomer with its
        // quote intact, and the filter narrows lines to A002.
        JsonElement report = await Report("iformid=100&irecno=1&key=A001&pb_sCustomer=From%20O'Brien&filters=" + Uri.EscapeDataString("sBillNo='A002'"));
        JsonElement row = Rows(report, "DataSet1")[0];
        Assert.Equal("A001", row.GetProperty("sKey").GetString());
        Assert.Equal("user1", row.GetProperty("sUser").GetString());
        Assert.Equal("From O'Brien", row.GetProperty("sCustomer").GetString());
        // A placeholder that gets no value becomes an empty string.
        Assert.Equal("", row.GetProperty("sNothing").GetString());
        Assert.Equal("A002", Rows(report, "lines").EnumerateArray().Single().GetProperty("sBillNo").GetString());

        // the bill row found by the first value of key; no filters: all rows
        report = await Report("iformid=100&irecno=1&key=A002,A001");
        Assert.Equal("Globex", Rows(report, "DataSet1")[0].GetProperty("sCustomer").GetString());
        // Without filters, lines holds every row, four in the test data.
        Assert.Equal(4, Rows(report, "lines").GetArrayLength());

        // key and bill values are carried as values, quotes and all
        report = await Report("iformid=100&irecno=1&key=A'03");
        // A key containing a quote still finds its bill in both main and DataSet1.
        Assert.Equal("O'Hara", Rows(report, "main")[0].GetProperty("sCustomer").GetString());
        Assert.Equal("O'Hara", Rows(report, "DataSet1")[0].GetProperty("sCustomer").GetString());

        // no key: 1; a form whose bill is not queried by key leaves bill columns empty
        row = Rows(await Report("iformid=200&irecno=1"), "DataSet1")[0];
        Assert.Equal("1", row.GetProperty("sKey").GetString());
        Assert.Equal("", row.GetProperty("sCustomer").GetString());
    }

    [Fact]
    public async Task PicturesAndLogoAreCarried()
    {
        JsonElement[] pictures = (await Report("iformid=100&irecno=1&key=A001")).GetProperty("Pictures").EnumerateArray().ToArray();
        // One row picture from the orders file plus the company logo.
        Assert.Equal(2, pictures.Length);
        Assert.Equal("sPic", pictures[0].GetProperty("PictureName").GetString());
        // DataSetNo counts data sets from 1: in the order main, DataSet1, lines, thisCompany,
        // lines is third and thisCompany fourth.
        Assert.Equal(3, pictures[0].GetProperty("DataSetNo").GetInt32());
        Assert.Equal("orders`a001.png", pictures[0].GetProperty("Value").GetString());
        Assert.Equal(Picture, pictures[0].GetProperty("Data").GetBytesFromBase64());
        Assert.Equal("thisCompanyLogo", pictures[1].GetProperty("PictureName").GetString());
        Assert.Equal(4, pictures[1].GetProperty("DataSetNo").GetInt32());
        Assert.Equal(Logo, pictures[1].GetProperty("Data").GetBytesFromBase64());
    }

    [Fact]
    public async Task ListRowsAreAddedAsDataExtra()
    {
        JsonElement report = await Report("iformid=100&irecno=2&FormListFileName=pbtest");
        // List rows read from ExcelTmp/pbtest.json are added last as dataExtra.
        Assert.Equal(new[] { "DataSet0", "thisCompany", "dataExtra" }, Names(report));
        // The value 2 comes from the file the fixture writes.
        Assert.Equal(2, Rows(report, "dataExtra")[0].GetProperty("nQty").GetInt32());
    }
}
