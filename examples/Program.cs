/*
 * Runs the UserIrisDB jobs once, in a fixed order, against the database named by the NewIOM
 * connection string, and prints each return value or each returned row. It adds users 1001 and
 * 1002, moves 1002 to id 1003 as Robert and deletes 1001, then logs one passing and one failing
 * transit record, so each later listing shows the earlier writes.
 */
using System;
using System.Configuration;
using System.Data;

using IOM_cs;

namespace Example
{
    // Calls each job of UserIrisDB on a few items and prints what comes back.
    class Program
    {
        static void Main()
        {
            Console.WriteLine("Open: " + UserIrisDB.Open(ConfigurationManager.ConnectionStrings["NewIOM"].ConnectionString));
            Console.WriteLine("AddUser 1001: " + UserIrisDB.AddUser("1001", "Alice", "F", "2026-12-01 09:00:00"));
            Console.WriteLine("AddUser 1002: " + UserIrisDB.AddUser("1002", "Bob", "M", "2026-12-01 09:05:00"));
            // The spaces are there on purpose; the tests expect a padded id of a present user to
            // count as 1.
            Console.WriteLine("IsUserPresent ' 1001 ': " + UserIrisDB.IsUserPresent(" 1001 "));
            Console.WriteLine("IsUserPresent 9999: " + UserIrisDB.IsUserPresent("9999"));
            Print("GetPersonInfo", UserIrisDB.GetPersonInfo());
            Console.WriteLine("UpdateUser 1002 -> 1003: " + UserIrisDB.UpdateUser("1002", "1003", "Robert", "M", "2026-12-02 10:00:00"));
            Print("GetPersonInfo", UserIrisDB.GetPersonInfo());
            Console.WriteLine("DeleteUser 1001: " + UserIrisDB.DeleteUser("1001"));
            // 9999 was never added, so by the tests' rule this prints 0.
            Console.WriteLine("DeleteUser 9999: " + UserIrisDB.DeleteUser("9999"));
            Console.WriteLine("AddTransitRecord Robert: " + UserIrisDB.AddTransitRecord("2026-12-02 10:30:00", "Robert", "0.92", "Pass"));
            Console.WriteLine("AddTransitRecord Unknown: " + UserIrisDB.AddTransitRecord("2026-12-02 10:31:00", "Unknown", "0.31", "Fail"));
            Print("GetTansitRecord", UserIrisDB.GetTansitRecord());
            Print("GetAllUserDetails", UserIrisDB.GetAllUserDetails());
            Console.WriteLine("Close: " + UserIrisDB.Close());
        }

        static void Print(string sCall, DataSet ds)
        {
            Console.WriteLine(sCall + ":");
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // Each row prints as its values joined by " | ", with DBNull shown as NULL;
                // Robert's person row, for example, prints as "  1003 | Robert | M | 2026-12-02
                // 10:00:00".
                Console.WriteLine("  " + string.Join(" | ", Array.ConvertAll(row.ItemArray, v => v is DBNull ? "NULL" : v.ToString())));
            }
        }
    }
}
