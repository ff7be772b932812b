/*
 * Answers AJAX calls chosen by the "param" request value and writes JSON straight to the response.
 * The calls test a SQL Server login, list a database's user tables, and return a table's column
 * names or first rows. TestConn must succeed first, because only it saves the connection string
 * and database name into Session, which the other handlers read. GetGridColumn in turn saves the
 * table name that GetGridData reads, so columns must be requested before data.
 */
using AccessDataBase;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Data;
using Models;
namespace 博客实例.ajax
{
    public partial class AjaxDataPage : System.Web.UI.Page
    {
        /// <summary>
        /// 连接字符串
        /// </summary>
        private string oldconn = "Data Source={0};database={1};User={2};password={3};";
        /// <summary>
        /// An absent, empty or unrecognised param produces no output at all.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            string param = Request["param"] == null ? string.Empty : Request["param"].ToString();
            if (param != string.Empty)
            {
                switch (param)
                {
                    case "testconn":
                        TestConn();
                        break;
                    case "getcombobox":
                        GetCombobox();
                        break;
                    case "gridcolumn":
                        GetGridColumn();
                        break;
                    case "griddata":
                        GetGridData();
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// 获取表格数据
        /// </summary>
        private void GetGridData()
        {
            Access ms = new Access();
            // Only the connection string is checked here; the table name comes from the Session
            // value saved by GetGridColumn, not from this request.
            if (Session["SqlConnString"] == null)
            {
                this.ResponseMsg("数据库连接未保存！");
                return;
            }
            ms.SqlConnSting = Session["SqlConnString"].ToString();
            ms.DataBase = Session["DataBase"].ToString();
            string tablename = Session["TableName"] == null ? string.Empty : Session["TableName"].ToString();
            if (tablename == string.Empty)
            {
                this.ResponseMsg("数据表名称不能够为空！");
                return;
            }
            // Returns at most 100 rows; QuoteName brackets the name, so a table called a]b becomes
            // [a]]b].
            string sql = string.Format("select top 100 * from {0}", QuoteName(tablename));
            DataSet ds = ms.ExecuteDataSet(sql);
            // When the query yields no rows, nothing is written, so the client receives an empty
            // body.
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                int total = ds.Tables[0].Rows.Count;//总数据条数
                List<Hashtable> list = new List<Hashtable>();//数组
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    Hashtable hash = new Hashtable();//对象
                    foreach (DataColumn dc in row.Table.Columns)
                    {
                        hash.Add(dc.ColumnName, row[dc.ColumnName]);
                    }
                    list.Add(hash);
                }
                // The wrapper is built by concatenation with unquoted property names; with two
                // rows it reads {totalPorperty:2,result:[{...},{...}]}, where the count is the
                // rows returned, not the table size.
                string result = "{totalPorperty:" + total + ",result:" + JsonConvert.SerializeObject(list) + "}";
                Response.Write(result);
            }
        }

        /// <summary>
        /// 获取表的显示头
        /// </summary>
        private void GetGridColumn()
        {
            string tableName = Request["tablename"] == null ? string.Empty : Request["tablename"].ToString();
            if (tableName == string.Empty)
            {
                this.ResponseMsg("数据表名称不能够为空！");
                return;
            }
            // Saved before the connection check, so a later griddata call uses this name even if
            // this request stops early.
            Session["TableName"] = tableName;
            Access ms = new Access();
            if (Session["SqlConnString"] == null)
            {
                this.ResponseMsg("数据库连接未保存！");
                return;
            }
            ms.SqlConnSting = Session["SqlConnString"].ToString();
            ms.DataBase = Session["DataBase"].ToString();
            // One row is enough to read the column list; an empty table yields no rows and hence
            // no response.
            string sql = string.Format("select top 1 * from {0}", QuoteName(tableName));
            DataSet ds = ms.ExecuteDataSet(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                IList<Hashtable> result = new List<Hashtable>();
                DataRow row = ds.Tables[0].Rows[0];
                foreach (DataColumn dc in row.Table.Columns)
                {
                    Hashtable hash = new Hashtable();
                    // Each column becomes its own one-entry object mapping the name to itself,
                    // e.g. columns Id and Title give [{"Id":"Id"},{"Title":"Title"}].
                    hash.Add(dc.ColumnName, dc.ColumnName);
                    result.Add(hash);
                }
                this.ResponseObject(result);
            }
        }
        /// <summary>
        /// 获取该数据库下的数据表
        /// </summary>
        private void GetCombobox()
        {
            Access ms = new Access();
            if (Session["SqlConnString"] != null && Session["SqlConnString"].ToString() != "")
            {
                ms.SqlConnSting = Session["SqlConnString"].ToString();
            }
            else
            {
                this.ResponseMsg("数据库连接未保存！");
                return;
            }
            if (Session["DataBase"] != null && Session["DataBase"].ToString() != "")
            {
                ms.DataBase = Session["DataBase"].ToString();
            }
            else
            {
                this.ResponseMsg("数据库名称未保存！");
                return;
            }
            // Type U selects user tables from the stored database's sysobjects, addressed as
            // database..sysobjects so the bracketed database name picks where to look.
            string sql = string.Format("select [Name] from  {0}..sysobjects WHERE [type] IN (N'U')", QuoteName(ms.DataBase));
            DataSet ds = ms.ExecuteDataSet(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                IList<Hashtable> result = new List<Hashtable>();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    Hashtable hash = new Hashtable();
                    hash["TableName"] = row["Name"].ToString();
                    result.Add(hash);
                }
                this.ResponseObject(result);
            }
            else
            {
                this.ResponseMsg("该数据库下无数据表！");
            }
        }
        /// <summary>
        /// 测试连接
        /// </summary>
        private void TestConn()
        {

            Access ms = new Access();
            string datasource = Request["datasource"].ToString();
            string database = Request["database"].ToString();
            string userid = Request["userid"].ToString();
            string password = Request["password"].ToString();
            // Every value is wrapped in single quotes with inner quotes doubled, so a password
            // o'k;x becomes 'o''k;x' and its semicolon stays part of the value.
            ms.SqlConnSting = string.Format(oldconn, QuoteConnValue(datasource), QuoteConnValue(database), QuoteConnValue(userid), QuoteConnValue(password));
            bool result = ms.TestConn();
            if (result)
            {
                // Saved only after a successful test; the raw database name is kept so later
                // queries bracket-quote it themselves.
                Session["SqlConnString"] = ms.SqlConnSting;
                Session["DataBase"] = database;

                this.ResponseMsg("恭喜你，数据库连接成功！");
            }
            else
            {
                this.ResponseMsg("很遗憾，数据库连接失败了！come on！");
            }
        }
        /// <summary>
        /// Status text goes out as a serialized Success object with Msg set, rather than as data.
        /// </summary>
        private void ResponseMsg(string msg)
        {
            Response.Write(JsonConvert.SerializeObject(new Success { Msg = msg }));
        }
        private void ResponseObject(object obj)
        {
            Response.Write(JsonConvert.SerializeObject(obj));
        }
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
        private static string QuoteConnValue(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
