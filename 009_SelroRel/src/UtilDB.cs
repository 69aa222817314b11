using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace SelroRel {
    public class UtilDB {

        private string m_connectionString = "";
        private string m_fieldNameID = "";
        private SQLiteConnection? m_connection;
        private SQLiteDataAdapter? m_dataAdapter;
        private DataSet? m_dataSet;

        public DataSet? DataSet {
            get { return m_dataSet; }
        }
        public string ConnectionString {
            get { return m_connectionString; }
        }
        public string LastError { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString"></param>
        public UtilDB(string connectionString) {
            m_connectionString = connectionString;
        }

        /// <summary>
        /// Escapes a value placed inside a single-quoted SQL literal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeLiteral(string value) {
            // Single quotes are doubled so the value cannot end the literal; a null becomes an
            // empty literal.
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Erases a whole table (IMPORTANT: use with care!)
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool EraseAllRecords(string tableName) {
            LastError = "";
            // The table name is placed unescaped into the command, so it must come from the
            // program and not from user input.
            string commandText = "DELETE FROM " + tableName;
            bool result = false;

            try {
                // Every call opens and closes its own connection and overwrites the shared field,
                // which Save later reuses.
                m_connection = new SQLiteConnection(m_connectionString, true);
                m_connection.Open();
                SQLiteCommand myCommand = m_connection.CreateCommand();
                myCommand.CommandText = commandText;
                myCommand.ExecuteNonQuery();
                result = true;
            }
            catch (Exception ex) {
                LastError = "Command '" + commandText + "' failed : " + ex.Message;
                if (ex.InnerException != null)
                    LastError += ex.InnerException.Message;
            }
            finally {
                if (m_connection != null)
                    m_connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Check if a table exists
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public bool DoesTableExist(string table) {
            // Reports false both when the table is missing and when the query fails, because
            // errors also yield null.
            if (ExecuteScalar("SELECT * FROM sqlite_master WHERE name ='" + EscapeLiteral(table) + "' and type='table'; ") == null)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Check if a column exists in a tngiven table
        /// </summary>
        /// <param name="table"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public bool DoesColumnExist(string table, string column) {
            object? obj = ExecuteScalar($"SELECT count(*) FROM pragma_table_info('{EscapeLiteral(table)}') c WHERE c.name = '{EscapeLiteral(column)}'");

            // count(*) always returns a row, so null here means the query itself failed.
            if(obj == null)
                return false; // table not found
            int count = Convert.ToInt32(obj);
            return count > 0;
        }

        /// <summary>
        /// Add a column if it does not exist already
        /// </summary>
        /// <param name="table"></param>
        /// <param name="columnName"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public bool AddColumnIfMissing(string table, string columnName, string definition, out bool alreadyPresent) {

            alreadyPresent = false;
            if (DoesColumnExist(table, columnName)) {
                alreadyPresent = true;
                return true;
            }
            // The definition is appended unescaped; failures show only in LastError while true is
            // still returned.
            ExecuteScalar($"ALTER TABLE '{EscapeLiteral(table)}' ADD COLUMN '{EscapeLiteral(columnName)}' {definition}");
            return true;

        }
        /// <summary>
        /// Removes column if present
        /// </summary>
        /// <param name="table"></param>
        /// <param name="columnName"></param>
        /// <param name="alreadyAbsent"></param>
        /// <returns></returns>
        public bool RemoveColumnIfPresent(string table, string columnName, out bool alreadyAbsent) {

            alreadyAbsent = false;
            if (!DoesColumnExist(table, columnName)) {
                alreadyAbsent = true;
                return true;
            }
            // DROP COLUMN needs an SQLite version that supports it; failures are reported only
            // through LastError.
            ExecuteScalar($"ALTER TABLE '{EscapeLiteral(table)}' DROP COLUMN '{EscapeLiteral(columnName)}';");
            return true;

        }
        /// <summary>
        /// Execute a command and return the first column of the first row
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public object? ExecuteScalar(string commandText) {
            object? obj = null;
            LastError = "";
            try {
                m_connection = new SQLiteConnection(m_connectionString, true);
                m_connection.Open();
                SQLiteCommand myCommand = m_connection.CreateCommand();
                myCommand.CommandText = commandText;
                obj = myCommand.ExecuteScalar();
            }
            catch (Exception ex) {
                LastError = "Command '" + commandText + "' failed : " + ex.Message;
                if (ex.InnerException != null)
                    LastError += ex.InnerException.Message;
                obj = null;
            }
            finally {
                if (m_connection != null)
                    m_connection.Close();
            }

            return obj;
        }

        /// <summary>
        /// Erases a few records based on certain criteria
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="conditions"></param>
        /// <returns></returns>
        public bool EraseRecords(string tableName, string conditions) {
            LastError = "";
            // Conditions are inserted as raw SQL, so callers must build them with escaped values.
            string commandText = "DELETE FROM " + tableName + " WHERE " + conditions;
            bool result = false;

            try {
                m_connection = new SQLiteConnection(m_connectionString, true);
                m_connection.Open();
                SQLiteCommand myCommand = m_connection.CreateCommand();
                myCommand.CommandText = commandText;
                myCommand.ExecuteNonQuery();
                result = true;
            }
            catch (Exception ex) {
                LastError = "Command '" + commandText + "' failed : " + ex.Message;
                if (ex.InnerException != null)
                    LastError += ex.InnerException.Message;
            }
            finally {
                if (m_connection != null)
                    m_connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Load data
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="fieldNameID"></param>
        /// <returns></returns>
        public bool Load(string commandText, string fieldNameID) {
            m_fieldNameID = fieldNameID;

            bool result = false;
            LastError = "";
            try {
                m_connection = new SQLiteConnection(m_connectionString, true);
                m_connection.Open();
                // The adapter keeps the connection and is reused by Save after the connection is
                // closed here.
                m_dataAdapter = new SQLiteDataAdapter(commandText, m_connection);
                m_dataAdapter.RowUpdated +=
                    new EventHandler<RowUpdatedEventArgs>(m_dataAdapter_RowUpdated);
                m_dataSet = new DataSet();

                // Insert, update and delete commands exist only when an id field is given; Save
                // refuses to run otherwise.
                if (!(string.IsNullOrEmpty(fieldNameID))) {
                    SQLiteCommandBuilder cb = new SQLiteCommandBuilder(m_dataAdapter);
                    m_dataAdapter.InsertCommand = cb.GetInsertCommand();
                    m_dataAdapter.DeleteCommand = cb.GetDeleteCommand();
                    m_dataAdapter.UpdateCommand = cb.GetUpdateCommand();
                }
                m_dataAdapter.Fill(m_dataSet);
                result = true;
            }
            catch (Exception ex)  {
                LastError = "Load failed, command: \"" + commandText + "\", field: \"" + fieldNameID + "\"\n" + ex.Message;
                if (ex.InnerException != null)
                    LastError += ex.InnerException.Message;
            }
            finally {
                if (m_connection != null)
                    m_connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <returns></returns>
        public bool Dispose() {
            LastError = "";

            try {
                if (m_connection != null)
                    m_connection.Dispose();
                m_connection = null;
                m_dataAdapter = null;
                m_dataSet = null;

                //GARBAGE COLLECT 
                GC.Collect();
                return true;
            } catch (Exception ex) {
                LastError = "Dispose failed: " + ex.Message;
                if (ex.InnerException != null)
                    LastError += ex.InnerException.Message;
            }
            return false;
        }

        /// <summary>
        /// Load data
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public bool Load(string commandText) {
            return Load(commandText, "");
        }

        /// <summary>
        /// Attempt to save any changes made to the dataset.
        /// </summary> 
        /// <returns></returns>
        public bool Save()
        {
            bool result = false;

            // Save requires an earlier Load that set the id field; it reopens the connection kept
            // by that Load.
            if (m_fieldNameID.Trim().Length == 0) {
                LastError = "Application error: ID field was not specified on UtilDB.Load call";
                return result;
            }

            try {
                m_connection = m_dataAdapter.SelectCommand.Connection;
                m_connection.Open();

                SQLiteTransaction sqlTran = m_connection.BeginTransaction();

                // Only the update command is put on the transaction, so inserts and deletes run
                // outside it.
                m_dataAdapter.UpdateCommand.Transaction = sqlTran;

                //This one does the entire Dataset
                m_dataAdapter.Update(m_dataSet);

                sqlTran.Commit();

                result = true;
            }
            catch (Exception ex)
            {
                LastError = "Save failed : " + ex.Message;
                if (ex.InnerException != null)
                    LastError += ex.InnerException.Message;
            }
            finally
            {
                if (m_connection != null)
                    m_connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Normally you cannot add, modify, or delete rows before you call Fill, unless you have first 
        /// added tables and columns manually, or have supplied your DataSet or DataTable with a schema.
        /// You can add, modify, and delete rows in any order you want.
        /// When the Update method of the SQLiteDataAdapter is called, it will analyze the RowState of each row, 
        /// and execute the appropriate InsertCommand, UpdateCommand or DeleteCommand based on the action.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
         void m_dataAdapter_RowUpdated(object sender, RowUpdatedEventArgs e)
        {
        }

        /// <summary>
        /// Creates a new SQLite Database from the Schema provided
        /// </summary>
        /// <param name="fName"></param>
        /// <param name="commands"></param>
        /// <returns></returns>
        public static bool CreateNewDB(string fName, List<string> commands) {
            // An existing file is reused and all commands run against it, so create statements for
            // tables already there throw.
            if(!File.Exists(fName))
                SQLiteConnection.CreateFile(fName);
            
            SQLiteConnection dbConnection = new SQLiteConnection($"Data Source={fName};Version=3;", true);
            dbConnection.Open();

            foreach (string command in  commands) {
                SQLiteCommand cmd = new SQLiteCommand($"{command}", dbConnection);
                cmd.ExecuteNonQuery();
            }

            dbConnection.Close();
            return true;
        }

    } // class
} // Ns
