using System.Transactions;
using System.Data;
using System.Collections.Generic;
using Minotia.Configuration;

namespace MinoTia.WSEventing.DAL
{
    public class WSEventingDAL
    {
        #region private members
        private SqlUtil _sqlUtil;
        #endregion

        #region public constructors and methods

        private WSEventingDAL(string configuration)
        {
            _sqlUtil = new SqlUtil(configuration);
        }

        /// <summary>
        /// One instance is cached per configuration path, and a cached instance lives for the rest
        /// of the process. The dictionary is read and written under a lock on itself.
        /// </summary>
        static Dictionary<string, WSEventingDAL> _dals = new Dictionary<string, WSEventingDAL>();

        public static WSEventingDAL Instance()
        {
            return Instance(null);
        }
        /// <summary>
        /// Gets a new WSEventingDAL instnace.
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static WSEventingDAL Instance(string configuration)
        {
            // Null or empty falls back to the current service's configuration file, so Instance()
            // and Instance(thatPath) share the same cached object.
            if (string.IsNullOrEmpty(configuration))
                configuration = ConfigurationManager.GetCurrentServiceConfiguration().FilePath;
            lock (_dals)
            {
                if (!_dals.ContainsKey(configuration))
                {

                    _dals.Add(configuration, new WSEventingDAL(configuration));
                }
                return _dals[configuration];
            }

        }
        /// <summary>
        /// Pass the necessary dataset containing parameters and a target
        /// dataset as parameter. Retrieves the data
        /// from the database and fills the passed targetDataSet.
        /// If there is more than one CRUD statement within the same dataset
        /// this will throw exceptions at the first statement.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public D GetData<D, P>(P parameters)
            where D : DataSet, new()
            where P : DataSet
        {
            D dataSet = new D();
            // This overload goes through the path that retries once on a dropped connection; the
            // timeout overload below does not retry.
            _sqlUtil.FillData(parameters, dataSet);
            return dataSet;
        }

        public D GetData<D>()
           where D : DataSet, new()
        {
            D dataSet = new D();
            // An empty DataSet is passed as the parameter set. This only works for selects that
            // declare no parameters, because binding would read Tables[0].
            _sqlUtil.FillData(new DataSet(), dataSet);
            return dataSet;
        }

        public void UpdateData<D>(D dataSet)
            where D : DataSet
        {
            _sqlUtil.ExecuteUpdate(dataSet);
        }

        public  D GetData<D,P>(P parameters,
            int timeOut)
            where D : DataSet,new ()
            where P : DataSet
            
        {

            D dataSet = new D();
            // timeOut is in milliseconds and is rounded up to whole seconds by SqlUtil; a value of
            // 0 or less keeps the configured timeout.
            _sqlUtil.FillData(parameters, dataSet, timeOut);
            return dataSet;
        }
        /// <summary>
        /// Method that updates all the data sets containing different data
        /// </summary>
        /// <param name="dataSets"></param>
        public void UpdateData(List<DataSet> dataSets)
        {
            // All datasets are written in a single transaction: either every change is committed,
            // or none is.
            _sqlUtil.ExecuteUpdate(dataSets);
        }

        #endregion
    }
}
