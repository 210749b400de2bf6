/*
 * Checks each UserIrisDB job through its return value and the DataSets it returns. Every test
 * makes fresh random ids with NewId, so tests can share one database, run in any order and still
 * find their own rows, which Rows picks out of the full listings. Tests of jobs that return a
 * DataSet end by opening a pooled connection, which fails when that job kept its connection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Xunit;

namespace IOM_cs.Tests
{
    // Runs against the SQL Server stand-in that App.config's NewIOM entry points at; each test makes its own ids.
    public class UserIrisDBTests
    {
        static string NewId()
        {
            // The "N" format gives 32 hex digits without hyphens; the first 15 still make a clash
            // with another test's rows very unlikely.
            return Guid.NewGuid().ToString("N").Substring(0, 15);
        }

        static DataRow[] Rows(DataSet ds, string sColumn, string sValue)
        {
            // Values are compared as text, so a match works whatever type the column comes back
            // as; callers then use Single to demand exactly one match.
            return ds.Tables[0].Rows.Cast<DataRow>().Where(row => row[sColumn].ToString() == sValue).ToArray();
        }

        // Times out when the job before it left its connection open, as App.config allows one pooled connection.
        static void AssertTheConnectionWasReturned()
        {
            // Disposing returns the connection to the pool, so this check does not itself hold the
            // single pooled connection that the next test needs.
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["NewIOM"].ConnectionString))
                conn.Open();
        }

        [Fact]
        public void OpenReturnsErrorCodeWhenNothingListensAndZeroOnTheServerThenCloseZero()
        {
            // Nothing listens on port 1 of the loopback address, and the 5 second timeout bounds
            // the wait; Open reports the failure as a non-zero code instead of throwing.
            Assert.NotEqual(0, UserIrisDB.Open("Data Source=127.0.0.1,1;User ID=iom;Password=iom;Connect Timeout=5"));
            Assert.Equal(0, UserIrisDB.Open(ConfigurationManager.ConnectionStrings["NewIOM"].ConnectionString));
            Assert.Equal(0, UserIrisDB.Close());
        }

        [Fact]
        public void AddUserInsertsOneRow()
        {
            string sId = NewId();
            Assert.Equal(1, UserIrisDB.AddUser(sId, "Ann", "F", "2026-12-01 09:00:00"));
            Assert.Equal(1, UserIrisDB.IsUserPresent(sId));
        }

        [Fact]
        public void IsUserPresentTrimsTheIdAndCountsZeroForAnAbsentOne()
        {
            string sId = NewId();
            UserIrisDB.AddUser(sId, "Ann", "F", "2026-12-01 09:00:00");
            Assert.Equal(1, UserIrisDB.IsUserPresent("  " + sId + " "));
            Assert.Equal(0, UserIrisDB.IsUserPresent(NewId()));
        }

        [Fact]
        public void GetPersonInfoListsThePerson()
        {
            string sId = NewId();
            UserIrisDB.AddUser(sId, "Ann", "F", "2026-12-01 09:00:00");
            DataRow row = Rows(UserIrisDB.GetPersonInfo(), "Id", sId).Single();
            // Columns come back in AddUser's argument order, and the time keeps the exact text it
            // was added with.
            Assert.Equal(new object[] { sId, "Ann", "F", "2026-12-01 09:00:00" }, row.ItemArray);
            AssertTheConnectionWasReturned();
        }

        [Fact]
        public void UpdateUserMovesThePersonToTheNewIdAndReturnsZeroForAnAbsentOldId()
        {
            string sOldId = NewId(), sNewId = NewId();
            UserIrisDB.AddUser(sOldId, "Ann", "F", "2026-12-01 09:00:00");
            Assert.Equal(1, UserIrisDB.UpdateUser(sOldId, sNewId, "Anna", "F", "2026-12-02 10:00:00"));
            Assert.Equal(0, UserIrisDB.IsUserPresent(sOldId));
            Assert.Equal("Anna", Rows(UserIrisDB.GetPersonInfo(), "Id", sNewId).Single()["Name"]);
            // Both ids are fresh, so no row matches the old id and the count of changed rows is 0.
            Assert.Equal(0, UserIrisDB.UpdateUser(NewId(), NewId(), "Bob", "M", "2026-12-02 10:00:00"));
        }

        [Fact]
        public void DeleteUserRemovesThePersonAndReturnsZeroForAnAbsentId()
        {
            string sId = NewId();
            UserIrisDB.AddUser(sId, "Ann", "F", "2026-12-01 09:00:00");
            Assert.Equal(1, UserIrisDB.DeleteUser(sId));
            Assert.Equal(0, UserIrisDB.IsUserPresent(sId));
            Assert.Equal(0, UserIrisDB.DeleteUser(sId));
        }

        [Fact]
        public void AddTransitRecordInsertsOneRowThatGetTansitRecordLists()
        {
            string sName = NewId();
            Assert.Equal(1, UserIrisDB.AddTransitRecord("2026-12-02 10:30:00", sName, "0.92", "Pass"));
            DataRow row = Rows(UserIrisDB.GetTansitRecord(), "Name", sName).Single();
            // The row lists name, score, result and then time, not the argument order of
            // AddTransitRecord, which takes the time first.
            Assert.Equal(new object[] { sName, "0.92", "Pass", "2026-12-02 10:30:00" }, row.ItemArray);
            AssertTheConnectionWasReturned();
        }

        [Fact]
        public void GetAllUserDetailsHoldsTheIrisCodesNullForARegisteredPerson()
        {
            string sId = NewId();
            UserIrisDB.AddUser(sId, "Ann", "F", "2026-12-01 09:00:00");
            DataRow row = Rows(UserIrisDB.GetAllUserDetails(), "Id", sId).Single();
            Assert.Equal("2026-12-01 09:00:00", row["CreationTime"]);
            // AddUser stores no iris codes, so both columns hold DBNull.Value rather than an empty
            // array.
            Assert.Equal(DBNull.Value, row["LIrisCodeData"]);
            Assert.Equal(DBNull.Value, row["RIrisCodeData"]);
            AssertTheConnectionWasReturned();
        }
    }
}
