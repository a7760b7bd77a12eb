/*
 * Runs xUnit tests of the DAL against a local database server process. The StandIn fixture starts
 * that process once for the test class, on a freshly deleted database file loaded with the example
 * schema. The tests check that there is one DAL per configuration path, that range parameters bind
 * by position, that every table is saved, and that a failing list save keeps nothing. All tests
 * share that one database, so each uses its own Ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Example;
using MinoTia.WSEventing.DAL;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a new database for the tests, and stops it after them.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output directory, where the example, stubs and tests
        /// folders are looked up.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private Process _server;

        public StandIn()
        {
            string database = Path.Combine(AppContext.BaseDirectory, "tests.db");
            // Deleting first makes every run start from an empty database; File.Delete does not
            // throw when the file is absent.
            File.Delete(database);
            _server = Process.Start("python3", $"{Root}/stubs/tds_server.py 14330 {database} {Root}/example/schema.sql");
            // Process.Start returns at once, so this fixed pause gives the server time to get
            // ready before the first test connects.
            Thread.Sleep(1000);
        }

        public void Dispose()
        {
            // Kill ends the server when the test class is done; the database file stays until the
            // next run deletes it.
            _server.Kill();
        }
    }

    /// <summary>
    /// Has no tables, and is used only with Missing.config to make GetData fail.
    /// </summary>
    public class MissingTableDataSet : DataSet
    {
    }

    public class WSEventingDALTests : IClassFixture<StandIn>
    {
        private static readonly string _configuration = StandIn.Root + "/example/App.config";
        private WSEventingDAL _dal = WSEventingDAL.Instance(_configuration);

        /// <summary>
        /// Both rows share the Id, so subscription n gets notification n; the rows stay in Added
        /// state until saved.
        /// </summary>
        private static SubscriptionsDataSet NewSubscription(int id)
        {
            SubscriptionsDataSet dataSet = new SubscriptionsDataSet();
            dataSet.Tables["Subscription"].Rows.Add(id, "http://client/" + id);
            dataSet.Tables["Notification"].Rows.Add(id, id, "event " + id);
            return dataSet;
        }

        /// <summary>
        /// A parameter set whose columns are named unlike the select's parameters.
        /// </summary>
        private static DataSet Range(int from, int to)
        {
            DataSet range = new DataSet();
            range.Tables.Add().Columns.Add("First", typeof(int));
            range.Tables[0].Columns.Add("Last", typeof(int));
            range.Tables[0].Rows.Add(from, to);
            return range;
        }

        private static int[] Ids(DataSet dataSet, string table)
        {
            return dataSet.Tables[table].Rows.Cast<DataRow>().Select(row => (int)row["Id"]).ToArray();
        }

        [Fact]
        public void Instance_GivesOneDalPerConfiguration()
        {
            Assert.Same(_dal, WSEventingDAL.Instance(_configuration));
            Assert.NotSame(_dal, WSEventingDAL.Instance(StandIn.Root + "/tests/Missing.config"));

            // Threads that ask at once for a new configuration's DAL all get the same one.
            Barrier barrier = new Barrier(4);
            // LongRunning gives each task its own thread, so all four can meet at the barrier at
            // once instead of waiting for pool threads.
            Task<WSEventingDAL[]>[] threads = Enumerable.Range(0, barrier.ParticipantCount).Select(_ => Task.Factory.StartNew(() =>
            {
                WSEventingDAL[] dals = new WSEventingDAL[10000];
                try
                {
                    for (int i = 0; i < dals.Length; i++)
                    {
                        // Each round, all threads wait here and then ask together for the same new
                        // path, New{i}.config.
                        barrier.SignalAndWait();
                        dals[i] = WSEventingDAL.Instance(StandIn.Root + "/tests/New" + i + ".config");
                    }
                }
                finally
                {
                    // Dropping out in finally keeps the other threads from waiting forever if this
                    // one throws.
                    barrier.RemoveParticipant();
                }
                return dals;
            }, TaskCreationOptions.LongRunning)).ToArray();
            // Arrays compare element by element, with reference equality for the DALs, so every
            // round must have handed all four threads the same instance.
            Assert.All(threads, thread => Assert.Equal(threads[0].Result, thread.Result));
        }

        [Fact]
        public void UpdateData_SavesEveryTableOfTheDataSet()
        {
            _dal.UpdateData(NewSubscription(10));

            // Reading by the range 10 to 10 shows that both tables were written, not just the
            // first.
            SubscriptionRangeDataSet read = _dal.GetData<SubscriptionRangeDataSet, DataSet>(Range(10, 10));
            Assert.Equal("http://client/10", read.Tables["Subscription"].Rows.Find(10)["NotifyTo"]);
            Assert.Equal("event 10", read.Tables["Notification"].Rows.Find(10)["Body"]);
        }

        [Fact]
        public void GetData_BindsParametersByPosition()
        {
            _dal.UpdateData(new List<DataSet> { NewSubscription(20), NewSubscription(21), NewSubscription(22) });

            Assert.Equal(new[] { 21, 22 }, Ids(_dal.GetData<SubscriptionRangeDataSet, DataSet>(Range(21, 22)), "Subscription"));
            // Reversed bounds bind 22 as the lower and 21 as the upper value, so no Id lies
            // between them.
            Assert.Empty(Ids(_dal.GetData<SubscriptionRangeDataSet, DataSet>(Range(22, 21)), "Subscription"));
        }

        [Fact]
        public void GetData_WithoutParameters_MapsResultSetsToTheTablesInOrder()
        {
            _dal.UpdateData(NewSubscription(30));

            SubscriptionsDataSet read = _dal.GetData<SubscriptionsDataSet>();
            Assert.Equal("http://client/30", read.Tables["Subscription"].Rows.Find(30)["NotifyTo"]);
            Assert.Equal("event 30", read.Tables["Notification"].Rows.Find(30)["Body"]);
        }

        [Fact]
        public void GetData_WithTimeOut_FillsTheDataSet()
        {
            _dal.UpdateData(NewSubscription(40));

            // Checks the Notification table rather than Subscription, so the second table must be
            // filled under the time-out too.
            Assert.Equal(new[] { 40 }, Ids(_dal.GetData<SubscriptionRangeDataSet, DataSet>(Range(40, 40), 1500), "Notification"));
        }

        [Fact]
        public void UpdateData_OfAList_SavesChangesDeletesAndNewRows()
        {
            _dal.UpdateData(new List<DataSet> { NewSubscription(50), NewSubscription(51) });
            SubscriptionsDataSet read = _dal.GetData<SubscriptionsDataSet>();
            read.Tables["Subscription"].Rows.Find(50)["NotifyTo"] = "http://client/moved";
            read.Tables["Subscription"].Rows.Find(51).Delete();
            read.Tables["Notification"].Rows.Find(51).Delete();

            // One list carries a modified row, two deletions and a new subscription; range 50 to
            // 52 then shows 51 gone, 52 added and 50 changed.
            _dal.UpdateData(new List<DataSet> { read, NewSubscription(52) });

            SubscriptionRangeDataSet saved = _dal.GetData<SubscriptionRangeDataSet, DataSet>(Range(50, 52));
            Assert.Equal(new[] { 50, 52 }, Ids(saved, "Subscription"));
            Assert.Equal(new[] { 50, 52 }, Ids(saved, "Notification"));
            Assert.Equal("http://client/moved", saved.Tables["Subscription"].Rows.Find(50)["NotifyTo"]);
        }

        [Fact]
        public void UpdateData_OfAList_WhereOneDataSetFails_SavesNone()
        {
            _dal.UpdateData(NewSubscription(61));

            // Id 61 already exists, so inserting it again raises SqlException; the check below
            // shows 60 was not kept, though it comes first in the list.
            Assert.Throws<SqlException>(() => _dal.UpdateData(new List<DataSet> { NewSubscription(60), NewSubscription(61) }));

            SubscriptionRangeDataSet saved = _dal.GetData<SubscriptionRangeDataSet, DataSet>(Range(60, 61));
            Assert.Equal(new[] { 61 }, Ids(saved, "Subscription"));
            Assert.Equal(new[] { 61 }, Ids(saved, "Notification"));
        }

        [Fact]
        public void GetData_ThrowsSqlException_OnAnSqlError()
        {
            // Missing.config gets its own DAL, and reading a dataset type with no tables through
            // it must surface as SqlException.
            Assert.Throws<SqlException>(() => WSEventingDAL.Instance(StandIn.Root + "/tests/Missing.config").GetData<MissingTableDataSet>());
        }
    }
}
