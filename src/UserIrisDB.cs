/*
 * Static SQL Server helpers for a Windows Forms program that keeps people, with left and right
 * iris code data, in the Person table and stores transit entries with a match score and result in
 * TransitRecord. Reads return DataSets filled over a per-call connection, and writes return row
 * counts from ExecuteNonQuery. Open and Close share one static connection and are meant to be
 * called in that order; the other methods need neither. Errors surface in mixed ways: some methods
 * show a message box and return -1 or an error code, others let exceptions reach the caller.
 */
using System;
using System.Configuration;

using System.Data.SqlClient;
using System.Windows.Forms;

using System.IO.Ports;

using System.Data;


namespace IOM_cs
{
    /// <summary>
    /// Static data-access helpers for the Person and TransitRecord tables. Every method except Open
    /// and Close builds and opens its own connection from the calling program's NewIOM connection
    /// string, so the connection stored by Open is used only by Close.
    /// </summary>
    public class UserIrisDB
    {
        /// <summary>
        /// Set by Open even when opening fails and read only by Close; a second Open replaces the
        /// reference without closing the earlier connection.
        /// </summary>
        static SqlConnection sqlConnection = null;

        /// <summary>
        /// The connectionStrings entry named NewIOM in the calling program's configuration.
        /// </summary>
        static string sConnectionString
        {
            // If the configuration has no NewIOM entry the indexer yields null and this getter
            // throws NullReferenceException, which none of the callers catch.
            get { return ConfigurationManager.ConnectionStrings["NewIOM"].ConnectionString; }
        }
        /*******************************************/
        //开启数据库连接
        public static int Open(string sConnection)
        {
            // Return codes: 0 on success, the SqlException's ErrorCode (an HRESULT, not the server
            // error number) on a SQL failure, and -1 after a message box for any other exception.
            int iOpen = -1;
            try
            {
                SqlConnection conn = new SqlConnection(sConnection);
                // Stored before opening so that Close can still reach the connection when Open
                // throws.
                sqlConnection = conn;
                //Open the database connection
                conn.Open();
                iOpen = 0;
            }
            catch (SqlException e)
            {
                iOpen = e.ErrorCode;
            }
            catch (Exception ex)
            {
                MessageBox.Show("EXCEPTION: " + ex.Message);
            }

            return iOpen;
        }

        //关闭数据库连接
        public static int Close()
        {
            // 0 once the connection is closed; stays -1 when a non-SQL exception was shown in a
            // message box.
            int iClose = -1;
            try
            {
                // If Open was never called the field is null, so this throws
                // NullReferenceException, which the general catch shows and reports as -1.
                sqlConnection.Close();
                iClose = 0;
            }
            catch (SqlException e)
            {
                iClose = e.ErrorCode;
            }
            catch (Exception ex)
            {
                MessageBox.Show("EXCEPTION: " + ex.Message);
            }

            return iClose;
        }

        //查找
        public static int IsUserPresent(string sUserID)
        {
            using SqlConnection conn = new SqlConnection(sConnectionString);
            // Opening is outside any try, so an unreachable server throws to the caller.
            conn.Open();
            string query = "SELECT COUNT(*) FROM NewIOM.dbo.Person WHERE Id= @Id";
            using SqlCommand cmd = new SqlCommand(query, conn);
            cmd.Parameters.Add("@Id", SqlDbType.VarChar, 15).Value = sUserID.Trim();
            object cnt = cmd.ExecuteScalar();
            cmd.Dispose();
            // COUNT(*) comes back as an int; the string round trip yields the number of matching
            // rows, for example 1 when the Id exists and 0 when it does not.
            return System.Convert.ToInt32(cnt.ToString());
        }

        //获取所有
        public static DataSet GetPersonInfo()
        {
            using SqlConnection conn = new SqlConnection(sConnectionString);
            conn.Open();
            string query = "SELECT  Id, Name, Gender, LastModifiedTime FROM NewIOM.dbo.Person";
            SqlDataAdapter da = new SqlDataAdapter(query, conn);
            // This replaces the adapter's command with an equivalent one on the same connection,
            // so the same query runs either way.
            da.SelectCommand = new SqlCommand(query, conn);
            DataSet ds = new DataSet();
            // Fill leaves the already open connection open and puts the rows in one table named
            // "Table"; the using declaration closes the connection on return, and the DataSet
            // stays usable because it holds its own copy of the rows.
            da.Fill(ds);
            return ds;
        }
        //添加
        public static int AddUser(string sUserID, string sUserName, string sGender, string sCreationTime)
        {
            int iAdd = -1;
            using SqlConnection conn = new SqlConnection(sConnectionString);
            conn.Open();
            string query = "INSERT INTO NewIOM.dbo.Person(id,name,gender,CreationTime,LastModifiedTime)values(@id,@name,@gender,@CreationTime,@LastModifiedTime)";
            using SqlCommand cmd = new SqlCommand(query, conn);
            // All arguments are trimmed, so a null argument throws NullReferenceException here,
            // before the try below.
            cmd.Parameters.Add("@id", SqlDbType.VarChar, 15).Value = sUserID.Trim();
            cmd.Parameters.Add("@name", SqlDbType.VarChar, 15).Value = sUserName.Trim();
            cmd.Parameters.Add("@gender", SqlDbType.VarChar, 15).Value = sGender.Trim();
            cmd.Parameters.Add("@CreationTime", SqlDbType.VarChar, 35).Value = sCreationTime.Trim();
            // The creation time also fills LastModifiedTime, so a new row starts with both set
            // alike; times are passed as strings rather than date values.
            cmd.Parameters.Add("@LastModifiedTime", SqlDbType.VarChar, 35).Value = sCreationTime.Trim();
            try
            {
                iAdd = cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("EXCEPTION: " + ex.Message);
            }
            // Rows inserted; stays -1 when the insert failed, which is reported through the
            // message box.
            return iAdd;
        }
        //删除
        public static int DeleteUser(string sUserID)
        {
            int iDelete = -1;
            using SqlConnection conn = new SqlConnection(sConnectionString);
            conn.Open();
            string query = "DELETE FROM NewIOM.dbo.Person WHERE Id=@Id";
            using SqlCommand cmd = new SqlCommand(query, conn);
            cmd.Parameters.Add("@Id", SqlDbType.VarChar, 15).Value = sUserID.Trim();
            try
            {
                // Returns the number of rows deleted: 0 when no person has that Id, -1 only after
                // a shown exception.
                iDelete = cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("EXCEPTION: " + ex.Message);
            }

            return iDelete;
        }

        //更新
        public static int UpdateUser(string sUserID0, string sUserID, string sName, string sGender, string sLastModifiedTime)
        {
            int iUpdate = -1;
            using SqlConnection conn = new SqlConnection(sConnectionString);
            conn.Open();
            // Id0 selects the row by its current key while Id may assign a new one, so the key
            // itself can change. Person is not prefixed with NewIOM.dbo here, so it resolves in
            // the connection's default database.
            string query = "UPDATE Person SET Id=@Id, Name=@Name, Gender=@Gender,LastModifiedTime=@LastModifiedTime WHERE Id=@Id0";
            using SqlCommand cmd = new SqlCommand(query, conn);

            SqlParameter vID0 = cmd.CreateParameter();
            vID0.ParameterName = "Id0";
            vID0.SqlDbType = SqlDbType.VarChar;
            vID0.Direction = ParameterDirection.Input;
            // Unlike the other methods, these values are not trimmed and are given no declared
            // size.
            vID0.Value = sUserID0;
            cmd.Parameters.Add(vID0);

            SqlParameter vID = cmd.CreateParameter();
            vID.ParameterName = "Id";
            vID.SqlDbType = SqlDbType.VarChar;
            vID.Direction = ParameterDirection.Input;
            vID.Value =sUserID;
            cmd.Parameters.Add(vID);

            SqlParameter vName = cmd.CreateParameter();
            vName.ParameterName = "Name";
            vName.SqlDbType = SqlDbType.VarChar;
            vName.Direction = ParameterDirection.Input;
            vName.Value = sName;
            cmd.Parameters.Add(vName);

            SqlParameter vGender = cmd.CreateParameter();
            vGender.ParameterName = "Gender";
            vGender.SqlDbType = SqlDbType.VarChar;
            vGender.Direction = ParameterDirection.Input;
            vGender.Value = sGender;
            cmd.Parameters.Add(vGender);

            SqlParameter vTime = cmd.CreateParameter();
            vTime.ParameterName = "LastModifiedTime";
            vTime.SqlDbType = SqlDbType.VarChar;
            vTime.Direction = ParameterDirection.Input;
            vTime.Value = sLastModifiedTime;
            cmd.Parameters.Add(vTime);

            try
            {
                iUpdate =cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (SqlException e)
            {
                // A SQL failure returns the exception's ErrorCode and shows the message, while any
                // other failure leaves -1; success returns the rows updated, which is 0 when Id0
                // matches no row.
                iUpdate = e.ErrorCode;
                MessageBox.Show("EXCEPTION: " + e.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("EXCEPTION: " + ex.Message);
            }

            return iUpdate;
        }

        public static DataSet GetTansitRecord()
        {
            using SqlConnection conn = new SqlConnection(sConnectionString);
            conn.Open();
            // Reads the whole transit log with the same pattern as GetPersonInfo: one unfiltered
            // query into a new DataSet.
            string query = "SELECT Name,MatchScore,MatchResult,TransitTime FROM NewIOM.dbo.TransitRecord";
            SqlDataAdapter da = new SqlDataAdapter(query, conn);
            da.SelectCommand = new SqlCommand(query, conn);
            DataSet ds = new DataSet();
            da.Fill(ds);
            return ds;
        }

        public static int AddTransitRecord(string sTransitTime, string sName, string sMatchScore, string sMatchResult)
        {
            int iAdd = -1;
            using SqlConnection conn = new SqlConnection(sConnectionString);
            conn.Open();
            string query = "INSERT INTO NewIOM.dbo.TransitRecord(TransitTime,Name,MatchScore,MatchResult)values(@TransitTime,@Name,@MatchScore,@MatchResult)";
            using SqlCommand cmd = new SqlCommand(query, conn);
            // Sizes differ from the Person parameters: transit time allows 50 characters and name
            // 30.
            cmd.Parameters.Add("@TransitTime", SqlDbType.VarChar, 50).Value = sTransitTime.Trim();
            cmd.Parameters.Add("@Name", SqlDbType.VarChar, 30).Value = sName.Trim();
            cmd.Parameters.Add("@MatchScore", SqlDbType.VarChar, 30).Value = sMatchScore.Trim();
            cmd.Parameters.Add("@MatchResult", SqlDbType.VarChar, 15).Value = sMatchResult.Trim();
            // No try block here: a failed insert throws to the caller, unlike AddUser. The return
            // value is the number of rows inserted.
            iAdd = cmd.ExecuteNonQuery();
            cmd.Dispose();
            return iAdd;
        }

        public static DataSet GetAllUserDetails()
        {
            using SqlConnection conn = new SqlConnection(sConnectionString);
            conn.Open();
            // Unlike GetPersonInfo, this also reads CreationTime and both iris code columns.
            String query = "SELECT Person.Id, Person.Name, Person.Gender, Person.CreationTime, Person.LastModifiedTime,"
                            + "Person.LIrisCodeData, Person.RIrisCodeData "
                              + "FROM NewIOM.dbo.Person";
            using SqlCommand cmd = new SqlCommand(query, conn);
            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = cmd;
            DataSet ds = new DataSet();

            try
            {
                // Failures during Fill are shown in a message box and the DataSet is returned as
                // Fill left it, so an error and an empty Person table can both yield no rows.
                da.Fill(ds);
            }
            catch (SqlException e)
            {

                System.Windows.Forms.MessageBox.Show("EXCEPTION: " + e.Message);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("EXCEPTION: " + ex.Message);
            }
            return ds;
        }
    }
}
