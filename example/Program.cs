/*
 * Seeds two subscriptions with one notification each through the DAL. It reads them back three
 * ways: by an Id range, by the same range with a time-out, and whole. It then edits, deletes and
 * adds rows across two datasets, saves them in one call and prints the whole set again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MinoTia.WSEventing.DAL;

namespace Example
{
    /// <summary>
    /// Saves subscriptions through the DAL of this program's own configuration and prints them as
    /// each call reads them back.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            WSEventingDAL dal = WSEventingDAL.Instance();
            SubscriptionsDataSet subscriptions = new SubscriptionsDataSet();
            // Values go in column order: Id then NotifyTo here, and Id, SubscriptionId, Body for
            // Notification.
            subscriptions.Tables["Subscription"].Rows.Add(1, "http://client/one");
            subscriptions.Tables["Subscription"].Rows.Add(2, "http://client/two");
            subscriptions.Tables["Notification"].Rows.Add(1, 1, "created");
            subscriptions.Tables["Notification"].Rows.Add(2, 2, "created");
            dal.UpdateData(subscriptions);

            // The range dataset's columns are matched by position, not name, so the row (2, 2)
            // selects only the subscription with Id 2.
            DataSet range = new DataSet();
            range.Tables.Add().Columns.Add("From", typeof(int));
            range.Tables[0].Columns.Add("To", typeof(int));
            range.Tables[0].Rows.Add(2, 2);
            Print("GetData(2 to 2)", dal.GetData<SubscriptionRangeDataSet, DataSet>(range));
            Print("GetData(2 to 2, 5000 ms)", dal.GetData<SubscriptionRangeDataSet, DataSet>(range, 5000));
            SubscriptionsDataSet all = dal.GetData<SubscriptionsDataSet>();
            Print("GetData()", all);

            // Find relies on the Id primary key that SubscriptionsDataSet sets up, and returns
            // null if that Id was not read back.
            all.Tables["Subscription"].Rows.Find(1)["NotifyTo"] = "http://client/moved";
            all.Tables["Notification"].Rows.Find(2).Delete();
            SubscriptionsDataSet added = new SubscriptionsDataSet();
            added.Tables["Subscription"].Rows.Add(3, "http://client/three");
            // Both datasets go in one call; the tests expect that if either fails, neither is
            // saved.
            dal.UpdateData(new List<DataSet> { all, added });
            Print("GetData() after UpdateData(list)", dal.GetData<SubscriptionsDataSet>());
        }

        private static void Print(string call, DataSet dataSet)
        {
            Console.WriteLine(call);
            foreach (DataTable table in dataSet.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    Console.WriteLine("  " + table.TableName + ": " + string.Join(", ", row.ItemArray));
                }
            }
        }
    }
}
