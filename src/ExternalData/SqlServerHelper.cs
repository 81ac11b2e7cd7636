using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using log4net;
using FenroNor.PlantToolLogger;
using FenroNor.BelvoVia.ExternalData;

namespace FenroNor.AcPlant.ExternalData
{
    /// <summary>
    /// Static helpers for SQL Server connections, transactions, backup and restore. Paths they read
    /// or create are on the server's machine.
    /// </summary>
    public class SqlServerHelper
    {
        private static ILog Log => LogHelper.Log();

        /// <summary>
        /// Opens a database conenction using the specified connection string.
        /// </summary>
        /// <param name="builder">The SQL Server connection string builder used for opening the connection.</param>
        /// <returns>The open connection.</returns>
        public static SqlConnection OpenConnection( SqlConnectionStringBuilder builder)
        {
            // The caller owns the returned connection and must close it.
            SqlConnection connection = new SqlConnection();
            connection.ConnectionString = builder.ConnectionString;
            connection.Open();

            return connection;
        }

        /// <summary>
        /// Executes the specified commands using the same transaction.
        /// </summary>
        /// <param name="connection">The database connection to execute the commands.</param>
        /// <param name="commands">The list of commands to execute as part of the transaction.</param>
        public static void ExecuteNonQueryTransaction( SqlConnection connection, List<SqlCommand> commands )
        {
            // A null or empty list does nothing and opens no transaction.
            if ( commands == null || commands.Count == 0 ) return;
            
            SqlTransaction transaction = connection.BeginTransaction();
            try
            {
                foreach ( SqlCommand command in commands )
                {
                    // SqlClient requires a command's Transaction to match the transaction pending
                    // on its connection, so each command gets both.
                    command.Transaction = transaction;
                    command.Connection = connection;
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch
            {
                // Any failure undoes every command already run, then the exception is rethrown.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns the default path for the specified database backup.
        /// </summary>
        /// <param name="backupFolder">The backup folder.</param>
        /// <param name="databaseName">The database name.</param>
        /// <returns>The default path.</returns>
        public static string GetDefaultBackupFilePath(string backupFolder, string databaseName)
        {
            // For example, "D:\Backup" and "Plant" give "D:\Backup\Plant.bak".
            return Path.Combine( backupFolder, databaseName ) + ".bak";
        }

        /// <summary>
        /// Backs up the builder's Initial Catalog to the server's default backup folder. The
        /// connection is closed in every case; errors are logged and rethrown.
        /// </summary>
        public static void BackupDatabase( SqlConnectionStringBuilder builder, string backupName)
        {
            //get the database name
            string databaseName = builder.InitialCatalog;

            //open the connection
            SqlConnection connection = SqlServerHelper.OpenConnection( builder);
            try
            {
                //determine where to backup
                string backupFolder = SqlServerHelper.GetDatabaseDefaultLocation(connection, DatabaseLocationTypes.Backup);
                string backupPath = SqlServerHelper.GetDefaultBackupFilePath(backupFolder, databaseName);

                //backup the database
                SqlServerHelper.BackupDatabase(connection, databaseName, backupPath, backupName, BackupCompressionTypes.DefaultSettings);
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            finally
            {
                if(connection!= null) connection.Close();
            }
        }
        /// <summary>
        /// Restores a database.
        /// </summary>
        /// <param name="builder">The SQL Connection String used for executin the commands.</param>
        /// <param name="backupName">The name of the backup set used to restore.</param>
        /// <param name="restoreLastIfBackupSetNotFound">Indicates if a 'missing' set should trigger exception.This is don our as when the set that matches the name is not found the last one is restored.</param>
        public static void RestoreDatabase( SqlConnectionStringBuilder builder, 
            string backupName, 
            bool restoreLastIfBackupSetNotFound)
        {
            //get the database name
            string databaseName = builder.InitialCatalog;

            //update the connections string to restore
            SqlConnectionStringBuilder restoreConnectionBuilder = new SqlConnectionStringBuilder(builder.ConnectionString);
            // The catalog is cleared so the connection does not use the database being restored.
            // The connection-based RestoreDatabase throws when the two names match.
            restoreConnectionBuilder.InitialCatalog = string.Empty;

            //open the connection
            SqlConnection connection = SqlServerHelper.OpenConnection(restoreConnectionBuilder);
            try
            {
                //determine where to backup
                string backupFolder = SqlServerHelper.GetDatabaseDefaultLocation(connection, DatabaseLocationTypes.Backup);
                // The path is built the same way as in BackupDatabase, so the restore reads the
                // file that the backup wrote.
                string backupPath = SqlServerHelper.GetDefaultBackupFilePath(backupFolder, databaseName);

                //restore the database
                SqlServerHelper.RestoreDatabase(connection, databaseName, backupPath, backupName, restoreLastIfBackupSetNotFound);

            }
            catch(Exception)
            {
                throw;
            }
            finally
            {
                if(connection != null) connection.Close();
            }
        }

        /// <summary>
        /// Returns the database name as a bracket-quoted identifier.
        /// </summary>
        private static string QuoteName(string name)
        {
            // Doubling ] keeps the name one identifier: "a]b" gives "[a]]b]" and null gives "[]".
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        public static void BackupDatabase( SqlConnection connection, string databaseName, string filePath, string backupName, BackupCompressionTypes compressionType)
        {
            try
            {
                // NOINIT appends a new backup set instead of overwriting the file, so one file can
                // hold several sets. GetBackupSetPosition chooses among them.
                string query = $"BACKUP DATABASE {QuoteName(databaseName)} TO DISK = @FilePath WITH NOINIT";

                //add the name if specified
                if (!string.IsNullOrEmpty(backupName))
                    query += ", NAME = @BackupName";

                //set the compression
                if (compressionType == BackupCompressionTypes.Compress)
                    query += ", COMPRESSION";
                else if (compressionType == BackupCompressionTypes.DoNotCompress)
                    query += ", NO_COMPRESSION";

                //create the command
                SqlCommand backupCommand = new SqlCommand(query, connection);
                // The path goes in as a parameter; a null path is sent as an empty string.
                backupCommand.Parameters.AddWithValue("@FilePath", filePath ?? string.Empty);
                if (!string.IsNullOrEmpty(backupName))
                    backupCommand.Parameters.AddWithValue("@BackupName", backupName);
                backupCommand.ExecuteNonQuery();
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the Position of the matching set, or of the last set when none matches and
        /// lastPositionIfNotFound is true. Otherwise it returns -1, which includes the cases of no
        /// rows or a missing BackupName or Position column.
        /// </summary>
        public static int GetBackupSetPosition( SqlConnection connection, string filePath, string backupName, bool lastPositionIfNotFound)
        {
            //get the header data
            string query = "RESTORE HEADERONLY FROM DISK = @FilePath";
            SqlDataAdapter adapter = new SqlDataAdapter(query, connection);
            adapter.SelectCommand.Parameters.AddWithValue("@FilePath", filePath ?? string.Empty);
            DataTable backupSets = new DataTable();
            adapter.Fill(backupSets);

            int count = backupSets.Rows.Count;
            int backupNameColumnIndex = backupSets.Columns.IndexOf("BackupName");
            int positionColumnIndex = backupSets.Columns.IndexOf("Position");
            if (backupNameColumnIndex >= 0 &&
                positionColumnIndex >= 0 &&
                count > 0)
            {
                // The scan runs from the last row, so among sets sharing a name the one in the
                // last row wins.
                for (int row = count - 1; row >= 0; row--)
                {
                    // A null backupName matches a row whose name is DBNull, since "as string"
                    // turns that into null.
                    if (string.Equals(backupName, backupSets.Rows[row][backupNameColumnIndex] as string))
                        return Convert.ToInt32(backupSets.Rows[row][positionColumnIndex]);
                }
                if (lastPositionIfNotFound)
                    return Convert.ToInt32(backupSets.Rows[count -1][positionColumnIndex]);
            }
            return -1;
        }


        /// <summary>
        /// Restores the specified database.
        /// </summary>
        /// <param name="connection">The database connection to restore.</param>
        /// <param name="databaseName">The database to restore.</param>
        /// <param name="filePath">The reference to file containing the backup.</param>
        /// <param name="backupName">The name of the backup.</param>
        /// <param name="restoreLastIfBackupSetNotFound">Indicates if the last backup set is restored when no set with the name is found.</param>
        public static void RestoreDatabase( SqlConnection connection, string databaseName, string filePath, string backupName, bool restoreLastIfBackupSetNotFound)
        {
            // A database cannot be restored while this connection uses it as its catalog, so this
            // case fails before anything runs.
            if (string.Equals(new SqlConnectionStringBuilder(connection.ConnectionString).InitialCatalog, databaseName))
                throw new Exception("Cannot restore the database because is it used as the Initial Catalog.");

            //get the backup set position
            int position = GetBackupSetPosition(connection, filePath, backupName, restoreLastIfBackupSetNotFound);
            if (position < 0)
                throw new Exception("The backup set with name " + backupName + " was not found.");

            //create all the commands to single user, imediate rollback, the restore, and then back to multi user
            List<SqlCommand> commands = new List<SqlCommand>();
            // SINGLE_USER WITH ROLLBACK IMMEDIATE ends other sessions and rolls back their work,
            // so the restore gets exclusive use of the database.
            string commandText = "ALTER DATABASE " + QuoteName(databaseName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
            commands.Add(new SqlCommand(commandText, connection));
            commandText = $"RESTORE DATABASE {QuoteName(databaseName)} FROM DISK = @FilePath WITH FILE = {position}";
            SqlCommand restoreCommand = new SqlCommand(commandText, connection);
            restoreCommand.Parameters.AddWithValue("@FilePath", filePath ?? string.Empty);
            commands.Add(restoreCommand);
            commandText = "ALTER DATABASE " + QuoteName(databaseName) + " SET MULTI_USER";
            commands.Add(new SqlCommand(commandText, connection));

            //execute all the commands, going back to multi user even when the restore fails
            try
            {
                // RESTORE is not allowed inside a transaction, so these commands run one by one
                // rather than through ExecuteNonQueryTransaction.
                foreach (SqlCommand command in commands.GetRange(0, commands.Count - 1))
                    command.ExecuteNonQuery();
            }
            finally
            {
                // MULTI_USER runs even when an earlier command fails, so the database is not left
                // single-user. An exception thrown here replaces the one from the restore.
                commands[commands.Count - 1].ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gets the the path where the databsae file is stored by default.
        /// </summary>
        /// <param name="locationType">The type of location from which we wish to obtain the default.</param>
        /// <param name="connection">Database loaction.</param>
        /// <returns>The path representing the default directory.</returns>
        public static string GetDatabaseDefaultLocation(SqlConnection connection, DatabaseLocationTypes locationType)
        {
            //create a command to read the registry
            SqlCommand regCommand = new SqlCommand("master.dbo.xp_instance_regread", connection);
            // Output parameter @Location receives the registry value read on the server.
            regCommand.CommandType = CommandType.StoredProcedure;

            string regKeyVarName = "@RegKey";
            string regPathVarName = "@RegPath";
            string regValueVarName = "@RegValue";
            string locationVarName = "@Location";
            regCommand.Parameters.Add(regKeyVarName, SqlDbType.VarChar, 512);
            regCommand.Parameters.Add(regPathVarName, SqlDbType.VarChar, 512);
            regCommand.Parameters.Add(regValueVarName, SqlDbType.VarChar, 512);
            regCommand.Parameters.Add(locationVarName, SqlDbType.VarChar, 512).Direction = ParameterDirection.Output;

            //initial location values
            string regKey = "HKEY_LOCAL_MACHINE";
            string regPath = @"Software\Microsoft\MSSQLServer\MSSQLServer";
            string regValue = string.Empty;
            // A location type other than these three leaves regValue empty.
            if (locationType == DatabaseLocationTypes.Data)
                regValue = "DefaultData";
            else if (locationType == DatabaseLocationTypes.Log)
                regValue = "DefaultLog";
            else if (locationType == DatabaseLocationTypes.Backup)
                regValue = "BackupDirectory";

            //perform the first read
            regCommand.Parameters[regKeyVarName].Value = regKey;
            regCommand.Parameters[regPathVarName].Value = regPath;
            regCommand.Parameters[regValueVarName].Value = regValue;
            regCommand.ExecuteNonQuery();
            string foundLocation = Convert.ToString(regCommand.Parameters[locationVarName].Value);

            //if the path was no found, take log for backup, and get path from commandline
            if (string.IsNullOrEmpty(foundLocation))
            {
                //if backup not found, try with the log
                if (locationType == DatabaseLocationTypes.Backup)
                {
                    // A missing backup folder falls back to the default log folder.
                    regCommand.Parameters[regValueVarName].Value = "DefaultLog";
                    regCommand.ExecuteNonQuery();
                    foundLocation = Convert.ToString(regCommand.Parameters[locationVarName].Value);

                    //if found, return
                    if (!string.IsNullOrEmpty(foundLocation))
                        return foundLocation;
                }

                //try with the commandline
                regPath += "\\Parameters";
                // SqlArg0 is the master data file startup argument and SqlArg2 the master log one.
                // Substring(2) drops the "-d" or "-l" switch, so "-dC:\Data\master.mdf" gives
                // "C:\Data".
                if (locationType == DatabaseLocationTypes.Data)
                    regValue = "SqlArg0";
                else
                    regValue = "SqlArg2";

                //update and run the commands
                regCommand.Parameters[regPathVarName].Value = regPath;
                regCommand.Parameters[regValueVarName].Value = regValue;
                regCommand.ExecuteNonQuery();
                foundLocation = Convert.ToString(regCommand.Parameters[locationVarName].Value);

                //get the location of the file, stripping out the file name
                foundLocation = Path.GetDirectoryName(foundLocation.Substring(2));
            }
            return foundLocation;
        }

        public static void CreateDirectory( SqlConnection connection, string directoryPath)
        {
            // The directory is created on the server's machine, not the client's.
            SqlCommand command = new SqlCommand("master.dbo.xp_create_subdir", connection);
            command.CommandType = CommandType.StoredProcedure;
            string directoryPathVarName = "@Path";
            command.Parameters.Add(directoryPathVarName, SqlDbType.VarChar, 512);
            command.Parameters[directoryPathVarName].Value = directoryPath;
            command.ExecuteNonQuery();
        }
    }
}
