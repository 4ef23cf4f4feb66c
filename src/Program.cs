/*
 * Walks an operator through dropping local MySQL databases from the console, backing each one up
 * first. Main checks for processes named ServiceHost and can kill them, reads credentials, and
 * then loops. Each pass opens a connection, lists databases by number, turns the typed numbers
 * into names, then runs mysqldump through PerformBackup before DropDatabase issues the DROP. The
 * same username and password feed both the connection and the dump process. Any exception,
 * including a failed dump, leaves the loop and ends the run after one last Enter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MySql.Data.MySqlClient;

namespace SimphonyClientEraser
{
    class Program
    {
        static void Main(string[] args)
        {
            // SET COLOR OF CONSOLE
            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Clear();
            Console.WriteLine("=========================================================  ");
            Console.WriteLine("     SIMPHONY CLIENT DATABASE DROP UTILITY 19.6x - #UTIL29 ");
            Console.WriteLine("=========================================================  ");
            // Set specific text to DarkYellow
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            Console.WriteLine("     SIMPHONY 19.6x mySQL DATABASE CLIENT ERASER  ");
            Console.WriteLine("=========================================================  ");

            Console.WriteLine("");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("=========================================================  ");
            Console.WriteLine("# DEVELOPER :- FENTETRO PRIVENO ");
            Console.WriteLine("=========================================================  ");
            Console.WriteLine("# COMPANY   :- NORTHWIND SYSTEMS");
            Console.WriteLine("=========================================================  ");
            Console.WriteLine("# APP VER   :- 1.0.0 RELE 2024 MARCH 24");
            Console.WriteLine("=========================================================  ");

            Console.WriteLine("");
            Console.ForegroundColor = ConsoleColor.White;
            // Check if Simphony Client process is running
            bool isSimphonyClientRunning = IsProcessRunning("ServiceHost");

            // The process name is matched by Process.GetProcessesByName without the .exe
            // extension, here and in KillProcess.
            if (isSimphonyClientRunning)
            {
                Console.WriteLine("Simphony Client is running.");
                Console.WriteLine("Do you want to kill the process? (Y/N)");
                // Uppercasing lets y or Y confirm; any other answer leaves the process alone and
                // the run goes on to the credential prompts.
                string answer = Console.ReadLine().ToUpper();

                if (answer == "Y")
                {
                    // Kill the process
                    KillProcess("ServiceHost");
                    Console.WriteLine("Simphony Client process killed.");
                }
            }
            else
            {
                Console.WriteLine("Simphony Client is not running.");
            }

            // Prompt for MySQL username and password
            Console.WriteLine("Enter MySQL username:");
            string username = Console.ReadLine();
            Console.WriteLine("Enter MySQL password:");
            string password = Console.ReadLine();

            // Construct the connection string
            string connectionString = new MySqlConnectionStringBuilder
            {
                Server = "localhost",
                UserID = username,
                Password = password
            }.ConnectionString;

            // Everything that touches the server or parses input sits in this one try, so the
            // first exception in any pass ends all remaining passes, not just the current one.
            try
            {
                while (true)
                {
                    // Connect to the MySQL server
                    using (MySqlConnection connection = new MySqlConnection(connectionString))
                    {
                        // A fresh connection is opened and disposed on each pass. Server is
                        // localhost and no database is set, so SHOW DATABASES lists every database
                        // this user can see.
                        connection.Open();

                        // Retrieve available databases
                        MySqlCommand cmd = new MySqlCommand("SHOW DATABASES;", connection);
                        MySqlDataReader reader = cmd.ExecuteReader();

                        Console.WriteLine("Select databases to drop:");
                        // After the loop index is one past the row count: with three databases it
                        // ends at 4, which is why the check below rejects choice >= index.
                        int index = 1;

                        while (reader.Read())
                        {
                            Console.WriteLine($"{index} - {reader.GetString(0)}");
                            index++;
                        }

                        // The reader must be closed before another command runs on this
                        // connection, since a MySqlConnection allows one open reader at a time;
                        // GetDatabaseNameByIndex depends on this.
                        reader.Close();

                        // Prompt for selection from the list
                        Console.WriteLine("Enter the numbers of databases to drop separated by commas (e.g., 1,2):");
                        string selection = Console.ReadLine();
                        // Each comma-separated piece goes through int.Parse, so "1, 2" parses
                        // because surrounding spaces are allowed. An empty or non-numeric piece
                        // throws, and the outer catch ends the run before anything is backed up or
                        // dropped.
                        int[] selections = Array.ConvertAll(selection.Split(','), int.Parse);

                        // Check if the backup folder exists
                        string backupFolder = @"C:/Backup/";

                        // The folder is made before any dump so mysqldump has somewhere to write
                        // its result file.
                        if (!Directory.Exists(backupFolder))
                        {
                            Directory.CreateDirectory(backupFolder);
                            Console.WriteLine("Backup folder created.");
                        }

                        List<string> selectedDatabases = new List<string>();
                        foreach (var choice in selections)
                        {
                            // Out-of-range numbers are reported and skipped, and the valid ones
                            // still go ahead.
                            if (choice < 1 || choice >= index)
                            {
                                Console.WriteLine($"Invalid selection: {choice}");
                                continue;
                            }

                            // The name is found by re-running SHOW DATABASES; an empty result
                            // means the list came back shorter, and the check below drops it.
                            string selectedDB = GetDatabaseNameByIndex(choice, connection);

                            if (!string.IsNullOrEmpty(selectedDB))
                            {
                                selectedDatabases.Add(selectedDB);
                            }
                        }

                        // Perform backup and drop for selected databases
                        foreach (string selectedDB in selectedDatabases)
                        {
                            // Backup selected databases
                            PerformBackup(username, password, selectedDB, backupFolder);

                            // Drop selected database
                            DropDatabase(selectedDB, connection);

                            // Reaching this line means PerformBackup returned normally, which
                            // happens only when mysqldump exits with code 0.
                            Console.WriteLine($"Database '{selectedDB}' backed up and dropped.");
                        }
                    }

                    // The prompt comes after the using block, so the connection is already closed
                    // while waiting for an answer.
                    Console.WriteLine("Do you want to perform another operation? (Y/N)");
                    string anotherOperation = Console.ReadLine().ToUpper();
                    if (anotherOperation != "Y")
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            // Waits for Enter so the console stays open after either success or an error message.
            Console.ReadLine();
        }

        static bool IsProcessRunning(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            return processes.Length > 0;
        }

        static void KillProcess(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                // Each match is killed and awaited before the next one, so on return none of the
                // processes found at the start are still running.
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Counts rows from 1 and matches the menu only while the server returns the same list in
        /// the same order. If index is larger than the row count, the empty string is returned.
        /// </summary>
        static string GetDatabaseNameByIndex(int index, MySqlConnection connection)
        {
            MySqlCommand cmd = new MySqlCommand("SHOW DATABASES;", connection);
            MySqlDataReader reader = cmd.ExecuteReader();

            int currentIndex = 0;
            string dbName = "";

            while (reader.Read())
            {
                currentIndex++;
                if (currentIndex == index)
                {
                    dbName = reader.GetString(0);
                    break;
                }
            }

            reader.Close();
            return dbName;
        }

        static void PerformBackup(string username, string password, string dbName, string backupFolder)
        {
            // Construct the backup filename
            string backupFile = $"{backupFolder}{dbName}_{DateTime.Now:yyyyMMddHHmmss}.sg";

            // Construct the backup arguments
            string backupArguments = $"-u {QuoteArgument(username)} --result-file={QuoteArgument(backupFile)} {QuoteArgument(dbName)}";

            // Start a new process to execute the backup
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "mysqldump",
                Arguments = backupArguments,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The password goes through the MYSQL_PWD environment variable rather than the
            // argument string; null becomes empty.
            startInfo.EnvironmentVariables["MYSQL_PWD"] = password ?? "";

            using (Process process = Process.Start(startInfo))
            {
                // Closing the redirected input gives mysqldump end-of-input at once instead of
                // leaving it waiting on the pipe.
                process.StandardInput.Close();

                // Both streams are read to the end before WaitForExit, so all output is printed
                // before ExitCode is checked.
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                process.WaitForExit();

                if (!string.IsNullOrEmpty(output))
                {
                    Console.WriteLine(output);
                }

                if (!string.IsNullOrEmpty(error))
                {
                    Console.WriteLine(error);
                }

                // A failed dump ends the run like any other error, before the drop that follows it.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"mysqldump exited with code {process.ExitCode}; '{dbName}' was not dropped.");
                }
            }
        }

        static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes and escapes inner quotes with a backslash: ab"c
            // becomes "ab\"c", and null becomes "".
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        static void DropDatabase(string dbName, MySqlConnection connection)
        {
            // Drop the database
            MySqlCommand dropCommand = new MySqlCommand($"DROP DATABASE IF EXISTS `{dbName.Replace("`", "``")}`;", connection);
            dropCommand.ExecuteNonQuery();
        }
    }
}
