/*
 * Collects data tables, row pictures, registration details, callback URLs and a printer name for
 * one report, then writes them as a single JSON file into a folder and returns the file's name.
 * Tables keep the order in which they were added, and the SetDataSetName methods rename them by
 * that position. ShowReport, DesignReport and PrintReport serialize whatever has been set so far,
 * so any string never set comes out as JSON null. Repeated calls rewrite the same file name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PrintHelper
{
    //打印客户端读取的报表文件：报表、数据集、图片、注册信息、回调地址、打印机和打印方式
    public class PrintJson
    {
        private string folder;
        private string fileName;
        private List<DataTable> tables = new List<DataTable>();
        private List<object> pictures = new List<object>();
        private string registerName;
        private string registerCode;
        private string postUrl;
        private string pageSetUrl;
        private string printUrl;
        private string printer;

        public string ReportValue;

        public PrintJson(string folder, string fileName)
        {
            this.folder = folder;
            // An empty name becomes 32 hex digits of a new GUID plus .json; a null name is kept as
            // is.
            this.fileName = (fileName == "") ? Guid.NewGuid().ToString("N") + ".json" : fileName;
        }

        public void AddPrintDataTable(DataTable table)
        {
            tables.Add(table);
        }

        /// <summary>
        /// Each SetDataSetNameN renames the table at index N-1, so at least N tables must be added
        /// first or the list indexer throws.
        /// </summary>
        public void SetDataSetName1(string name) { tables[0].TableName = name; }
        public void SetDataSetName2(string name) { tables[1].TableName = name; }
        public void SetDataSetName3(string name) { tables[2].TableName = name; }
        public void SetDataSetName4(string name) { tables[3].TableName = name; }
        public void SetDataSetName5(string name) { tables[4].TableName = name; }
        public void SetDataSetName6(string name) { tables[5].TableName = name; }

        //每行 field 列的图片文件（值为 目录`文件 或 文件名），文件不存在的行略过
        public void AddPictureTableToPrint(string pictureName, DataTable table, int dataSetNo, string field, string imageFolder)
        {
            for (int i = 0; i < table.Rows.Count; i++)
            {
                // A null cell gives an empty string through DBNull.ToString and is skipped below;
                // a field name the table lacks makes the row indexer throw.
                string value = table.Rows[i][field].ToString().Trim();
                // A backtick separates folder and file, so orders`a001.png under imageFolder
                // resolves to imageFolder/orders/a001.png, while Value keeps the original text.
                string path = Path.Combine(imageFolder, value.Replace('`', '/'));
                if (value != "" && File.Exists(path))
                {
                    // Row is the zero-based row index, and the file's bytes travel inline as
                    // Base64.
                    pictures.Add(new { PictureName = pictureName, DataSetNo = dataSetNo, Field = field, Row = i, Value = value, Data = Convert.ToBase64String(File.ReadAllBytes(path)) });
                }
            }
        }

        //注册信息由打印客户端校验
        public void CheckRegister(string name, string code)
        {
            registerName = name;
            registerCode = code;
        }

        public void SetPostUrl(string url) { postUrl = url; }
        public void SetPageSetUrl(string url) { pageSetUrl = url; }
        public void SetPrintUrl(string url) { printUrl = url; }
        public void SetPrinter(string name) { printer = name; }

        public string ShowReport() { return WriteReport("show"); }
        public string DesignReport() { return WriteReport("design"); }
        public string PrintReport() { return WriteReport("print"); }

        private string WriteReport(string mode)
        {
            // Newtonsoft writes each DataTable as an array of row objects; the Select runs during
            // serialization, so names set after AddPrintDataTable still apply.
            var report = new
            {
                Mode = mode,
                Report = ReportValue,
                DataSets = tables.Select(t => new { Name = t.TableName, Rows = t }),
                Pictures = pictures,
                RegisterName = registerName,
                RegisterCode = registerCode,
                PostUrl = postUrl,
                PageSetUrl = pageSetUrl,
                PrintUrl = printUrl,
                Printer = printer
            };
            Directory.CreateDirectory(folder);
            // CreateDirectory does nothing when the folder exists, and a file of the same name is
            // overwritten.
            File.WriteAllText(Path.Combine(folder, fileName), JsonConvert.SerializeObject(report));
            // Only the bare file name is returned, not the folder path.
            return fileName;
        }
    }
}
