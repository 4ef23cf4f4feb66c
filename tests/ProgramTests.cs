/*
 * Tests for the built program, which each run as a separate process driven through its console
 * prompts against a local MySQL server. They check that it kills a running ServiceHost only when
 * told to, backs up and drops the chosen databases, offers further passes, and stops on errors
 * without dropping anything. Each test creates throwaway databases through NewDatabase, which
 * records them so that Dispose can drop them and delete the temporary working directory. A Run
 * must pass LogIn before any numbers are sent, and ReadUntil keeps everything it has read so that
 * failure messages can show it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Xunit;

namespace SimphonyClientEraser.Tests
{
    // All tests stand in one class, so xunit runs them one at a time: every run of the program
    // sees every ServiceHost process on the machine.
    public class ProgramTests : IDisposable
    {
        // Made by .ci/run.
        const string User = "eraser_test";
        const string Password = "eraser_test_pw";
        // May drop the tests' databases but not dump them, so mysqldump fails for it.
        const string NoDumpUser = "eraser_nodump";

        /// <summary>
        /// Backups are looked for at "C:/Backup" joined to this directory, which only nests when
        /// that path is not rooted, as on Unix-like systems.
        /// </summary>
        readonly string workDir = Directory.CreateTempSubdirectory("eraser-").FullName;
        /// <summary>
        /// Each name is added before its CREATE, so a database that fails to set up is still
        /// dropped.
        /// </summary>
        readonly List<string> databases = new List<string>();

        public void Dispose()
        {
            foreach (string name in databases)
            {
                // IF EXISTS matters because the program under test has already dropped some of
                // these databases.
                Sql($"DROP DATABASE IF EXISTS `{name}`;");
            }
            Directory.Delete(workDir, true);
        }

        [Fact]
        public void KillsThePosClientOnlyWhenAskedTo()
        {
            // The stub is reached by going four levels up from the test output directory.
            Process stub = Process.Start(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/ServiceHost"));
            try
            {
                // "N" declines the kill, and the wrong password then ends the run at log-in.
                string output = RunToEnd("N", User, "wrong password");
                Assert.Contains("Simphony Client is running.", output);
                Assert.False(stub.HasExited);

                output = RunToEnd("Y", User, "wrong password");
                Assert.Contains("Simphony Client process killed.", output);
                // The five seconds give the kill time to take effect.
                Assert.True(stub.WaitForExit(5000));
            }
            finally
            {
                // A surviving stub is killed so that it cannot change what later runs see.
                if (!stub.HasExited)
                {
                    stub.Kill();
                }
            }
        }

        [Fact]
        public void BacksUpAndDropsTheSelectedDatabases()
        {
            string first = NewDatabase(withRows: true);
            string second = NewDatabase(withRows: true);
            string kept = NewDatabase(withRows: false);

            using var run = new Run(workDir);
            string list = run.LogIn();
            // This counts the listed "n - " lines and adds one, so three listed databases give 4,
            // a number with no database behind it.
            int pastTheList = Regex.Matches(list, @"^\d+ - ", RegexOptions.Multiline).Count + 1;
            // Mixing ", " and "," checks that both separators are accepted, and the bad number
            // must not stop the valid ones from being processed.
            run.Send($"{NumberOf(list, first)}, {NumberOf(list, second)},{pastTheList}");
            string output = run.ReadUntil("another operation");
            run.Send("N");
            run.Finish();

            Assert.Contains($"Invalid selection: {pastTheList}", output);
            foreach (string name in new[] { first, second })
            {
                string backup = Assert.Single(Directory.GetFiles(Path.Combine(workDir, "C:/Backup"), name + "_*.sg"));
                Assert.Matches($@"{name}_\d{{14}}\.sg$", backup);
                string dump = File.ReadAllText(backup);
                Assert.Contains("CREATE TABLE `items`", dump);
                // Looking for a row value shows that the dump holds data as well as the schema.
                Assert.Contains($"'{name} row 2'", dump);
            }
            List<string> left = Databases();
            Assert.DoesNotContain(first, left);
            Assert.DoesNotContain(second, left);
            // The unselected database must survive.
            Assert.Contains(kept, left);
        }

        [Fact]
        public void AnotherPassListsWhatIsLeftAndAnyOtherAnswerEnds()
        {
            string dropped = NewDatabase(withRows: false);
            string kept = NewDatabase(withRows: false);

            using var run = new Run(workDir);
            run.Send(NumberOf(run.LogIn(), dropped).ToString());
            run.ReadUntil("another operation");
            // A lower-case "y" is enough to start another pass.
            run.Send("y");
            string list = run.ReadUntil("Enter the numbers");
            Assert.DoesNotContain(dropped, list);
            Assert.Contains(kept, list);
            run.Send("0");
            run.ReadUntil("another operation");
            run.Send("no");
            // No new selection prompt after "no" shows that the run ended there.
            Assert.DoesNotContain("Select databases", run.Finish());
        }

        [Fact]
        public void ErrorsEndTheRunAndDropNothing()
        {
            string name = NewDatabase(withRows: true);

            // With no ServiceHost running, the program asks no kill question, so the first answer
            // is the user name.
            Assert.Contains("Error: ", RunToEnd(User, "wrong password"));

            using var run = new Run(workDir);
            // A token that is not a number must end the run with an error.
            run.Send($"{NumberOf(run.LogIn(), name)},x");
            Assert.Contains("Error: ", run.Finish());

            using var noDump = new Run(workDir);
            noDump.Send(NumberOf(noDump.LogIn(NoDumpUser), name).ToString());
            Assert.Contains("Error: mysqldump exited with code", noDump.Finish());
            // The database is still present, so a failed dump stops the drop.
            Assert.Contains(name, Databases());
        }

        /// <summary>
        /// Every answer is written before any output is read; the program takes them from its input
        /// in order, and closing the input in Finish ends the run.
        /// </summary>
        string RunToEnd(params string[] answers)
        {
            using var run = new Run(workDir);
            foreach (string answer in answers)
            {
                run.Send(answer);
            }
            return run.Finish();
        }

        static int NumberOf(string list, string name)
        {
            Match match = Regex.Match(list, $@"^(\d+) - {name}$", RegexOptions.Multiline);
            Assert.True(match.Success, $"{name} is not in the list:\n{list}");
            return int.Parse(match.Groups[1].Value);
        }

        string NewDatabase(bool withRows)
        {
            // The prefix plus 12 hex characters of a GUID keeps names unique across runs, and the
            // backticks need no escaping.
            string name = "erasertest_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            databases.Add(name);
            Sql($"CREATE DATABASE `{name}`;");
            if (withRows)
            {
                Sql($"CREATE TABLE `{name}`.`items` (label VARCHAR(100));");
                for (int row = 1; row <= 2; row++)
                {
                    // The label goes in as a parameter rather than being pasted into the SQL text.
                    Sql($"INSERT INTO `{name}`.`items` VALUES (@label);", $"{name} row {row}");
                }
            }
            return name;
        }

        static List<string> Databases()
        {
            var names = new List<string>();
            using var connection = Connect();
            using var reader = new MySqlCommand("SHOW DATABASES;", connection).ExecuteReader();
            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }
            return names;
        }

        static void Sql(string sql, string label = null)
        {
            using var connection = Connect();
            var command = new MySqlCommand(sql, connection);
            // @label is always added, with null when the statement does not use it.
            command.Parameters.AddWithValue("@label", label);
            command.ExecuteNonQuery();
        }

        static MySqlConnection Connect()
        {
            var connection = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = "localhost",
                UserID = User,
                Password = Password
            }.ConnectionString);
            connection.Open();
            // The connection is returned open, and each caller disposes it.
            return connection;
        }

        // The built program as its user runs it: answers go to its standard input, and its
        // standard output is read line by line.
        sealed class Run : IDisposable
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();

            public Run(string workDir)
            {
                // Program.dll is taken from the test output directory and started with the
                // temporary directory as its working directory.
                var startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Program.dll"))
                {
                    WorkingDirectory = workDir,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                process = Process.Start(startInfo);
            }

            public void Send(string answer)
            {
                process.StandardInput.WriteLine(answer);
                // Flushing sends the answer at once, otherwise ReadUntil could wait for a prompt
                // that never comes.
                process.StandardInput.Flush();
            }

            // Answers the log-in prompts and returns the output up to the selection prompt.
            public string LogIn(string user = User)
            {
                ReadUntil("Enter MySQL username:");
                Send(user);
                ReadUntil("Enter MySQL password:");
                Send(Password);
                return ReadUntil("Enter the numbers");
            }

            /// <summary>
            /// Reads whole lines until one contains text and returns them, the matching line
            /// included; each line gets 60 seconds.
            /// </summary>
            public string ReadUntil(string text)
            {
                var read = new StringBuilder();
                string line;
                do
                {
                    var next = process.StandardOutput.ReadLineAsync();
                    Assert.True(next.Wait(60000), $"The program stopped before '{text}':\n{output}{read}");
                    line = next.Result;
                    // A null line means the program closed its output.
                    Assert.True(line != null, $"The program ended before '{text}':\n{output}{read}");
                    read.AppendLine(line);
                } while (!line.Contains(text));
                output.Append(read);
                return read.ToString();
            }

            public string Finish()
            {
                // Closing the input lets a program still waiting for an answer see end of input;
                // the return value is the output that ReadUntil did not read.
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(60000), "The program did not end.");
                return process.StandardOutput.ReadToEnd();
            }

            public void Dispose()
            {
                // A process is still running here when an assertion failed partway through.
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.Dispose();
            }
        }
    }
}
