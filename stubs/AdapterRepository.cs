// Stand-in for the cyteTra adapter repository, an outside library that no registry serves. It
// builds SqlDataAdapters from the adapters section of a configuration file:
// <adapters connectionString="..."><dataSet name="Type.FullName"><table name="..." select="..."
// insert="..." update="..." delete="..." /></dataSet></adapters>
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace cyteTra.AdapterRepository
{
    /// <summary>
    /// The adapter definitions of one configuration file, keyed by dataset name and table name.
    /// </summary>
    public class AdapterRepository
    {
        #region private members
        private static Dictionary<string, AdapterRepository> _repositories = new Dictionary<string, AdapterRepository>();
        private XElement _adapters;
        #endregion

        #region public constructors and methods
        private AdapterRepository(string configurationPath)
        {
            _adapters = XDocument.Load(configurationPath).Root.Element("adapters");
        }

        /// <summary>
        /// Gets the repository of the configuration file at configurationPath, read once, under a
        /// lock on the dictionary.
        /// </summary>
        public static AdapterRepository Instance(string configurationPath)
        {
            lock (_repositories)
            {
                if (!_repositories.ContainsKey(configurationPath))
                {
                    _repositories.Add(configurationPath, new AdapterRepository(configurationPath));
                }
                return _repositories[configurationPath];
            }
        }

        /// <summary>
        /// Gets the table names of a dataset in their configured order.
        /// </summary>
        public string[] GetTableNames(string dataSetName)
        {
            return Tables(dataSetName).Select(table => (string)table.Attribute("name")).ToArray();
        }

        /// <summary>
        /// Builds a new adapter for one table of a dataset; its commands share one connection.
        /// </summary>
        public SqlDataAdapter GetDataAdapter(string dataSetName, string tableName)
        {
            XElement table = Tables(dataSetName).Single(t => (string)t.Attribute("name") == tableName);
            SqlConnection connection = new SqlConnection((string)_adapters.Attribute("connectionString"));
            SqlDataAdapter dataAdapter = new SqlDataAdapter();
            dataAdapter.SelectCommand = CreateCommand((string)table.Attribute("select"), connection);
            dataAdapter.InsertCommand = CreateCommand((string)table.Attribute("insert"), connection);
            dataAdapter.UpdateCommand = CreateCommand((string)table.Attribute("update"), connection);
            dataAdapter.DeleteCommand = CreateCommand((string)table.Attribute("delete"), connection);
            return dataAdapter;
        }
        #endregion

        #region private methods
        private IEnumerable<XElement> Tables(string dataSetName)
        {
            return _adapters.Elements("dataSet").Single(d => (string)d.Attribute("name") == dataSetName).Elements("table");
        }

        /// <summary>
        /// One parameter for each @name, in the order they first appear; @Original_X reads the
        /// original version of column X.
        /// </summary>
        private static SqlCommand CreateCommand(string text, SqlConnection connection)
        {
            if (text == null)
            {
                return null;
            }
            SqlCommand command = new SqlCommand(text, connection);
            foreach (string name in Regex.Matches(text, @"@\w+").Select(match => match.Value).Distinct())
            {
                SqlParameter parameter = command.Parameters.Add(new SqlParameter(name, null));
                parameter.SourceColumn = name.Substring(1);
                if (name.StartsWith("@Original_"))
                {
                    parameter.SourceColumn = name.Substring("@Original_".Length);
                    parameter.SourceVersion = DataRowVersion.Original;
                }
            }
            return command;
        }
        #endregion
    }
}
