/*
 * End-to-end tests that run the built container_audit command as a child process against the
 * GallerelCloud process and a fresh SQLite file per run. They check the exit code, stderr, stdout
 * and snapshot rows. Cloud is a class fixture shared by all these tests: it writes the users and
 * container files once and starts the cloud. Each Start call then creates a new database and
 * rewrites the YAML config under a private HOME.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ContainerAudit.Tests
{
    public class Cloud : IDisposable
    {
        /// <summary>
        /// All files go under one temp directory per test run. Bin is the test output folder
        /// holding the built DLLs and the schema.
        /// </summary>
        public static readonly string Dir = Directory.CreateTempSubdirectory().FullName, Home = Dir + "/home", Bin = AppContext.BaseDirectory;
        public readonly string Url;
        private readonly Process _stub;

        public Cloud()
        {
            // svc is the service login. alice and carol are admins of accounts 1001 and 1002, and
            // bob is not an admin. Only svc has a password, so the others can be reached only by
            // impersonation.
            File.WriteAllText(Dir + "/users.json", """
                [{"id":"u0","username":"svc","password":"pw","account":1,"admin":true},
                 {"id":"u1","username":"alice","account":1001,"admin":true},
                 {"id":"u2","username":"bob","account":1002,"admin":false},
                 {"id":"u3","username":"carol","account":1002,"admin":true}]
                """);
            // Object counts and byte totals come from these files, and nested folders count.
            // a_ctnA holds two files of 3 and 4 bytes, giving 2:7, and b_ctnB holds one 5-byte
            // file, giving 1:5.
            foreach (var (path, text) in new[] { ("1001/a_ctnA/x", "abc"), ("1001/a_ctnA/d/y", "defg"), ("1002/b_ctnB/z", "12345") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName($"{Dir}/data/{path}"));
                File.WriteAllText($"{Dir}/data/{path}", text);
            }
            Directory.CreateDirectory(Home + "/.config/cbu");
            // Port 0 lets the OS choose a free port. The Lifetime logger stays at Information so
            // the "Now listening on:" line appears, and the loop reads stdout until that line
            // gives the URL.
            _stub = Process.Start(new ProcessStartInfo("dotnet", $"{Bin}GallerelCloud.dll --urls http://127.0.0.1:0 --users {Dir}/users.json "
                + $"--data {Dir}/data --Logging:LogLevel:Default=Warning --Logging:LogLevel:Microsoft.Hosting.Lifetime=Information")
            { RedirectStandardOutput = true });
            for (var line = ""; Url == null; line = _stub.StandardOutput.ReadLine())
                if (line.Contains("Now listening on: "))
                    Url = line[line.IndexOf("http")..];
        }

        /// <summary>
        /// Stops the cloud process once every test in the class has finished.
        /// </summary>
        public void Dispose() => _stub.Kill();
    }

    public class ServiceTests(Cloud cloud) : IClassFixture<Cloud>
    {
        // Agents in the order the service takes them: 10, 40 (alice), 20 (bob, no admin), 30, 31 (unknown to CloudAuth).
        const string Seed = "INSERT INTO Users VALUES (1,'alice'),(2,'bob'),(3,'ghost');"
            + "INSERT INTO MachineAgents VALUES (10,1,1001,'a_ctnA',0),(11,1,1001,'a_old',1),(20,2,1002,'b_ctnB',0),"
            + "(30,3,1003,'c_ctnC',0),(31,3,1003,'c_ctnD',0),(40,1,1005,'e_ctnE',0);";
        /// <summary>
        /// Set by each Start call, so Sql and Snapshots act on the most recently started run's
        /// database.
        /// </summary>
        private string _db;

        string Sql(string sql)
        {
            using var conn = new SqliteConnection("Data Source=" + _db);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // Microsoft.Data.Sqlite runs every statement in the text, so the schema and seed can
            // go in one call.
            return cmd.ExecuteScalar()?.ToString();
        }

        /// <summary>
        /// With no rows, group_concat returns SQL NULL, which arrives as DBNull, and DBNull's
        /// ToString gives "". That is why a run that writes nothing compares equal to "".
        /// </summary>
        string Snapshots() => Sql("SELECT group_concat(MachineAgentId||':'||TotalObjectsInVolume||':'||TotalStorage, ' ') FROM ContainerSnapshots");

        Process Start(string args, string pwd = "pw", string seed = Seed)
        {
            _db = $"{Cloud.Dir}/{Guid.NewGuid()}.db";
            // Passing an empty seed leaves the tables empty, so the run finds no agents.
            Sql(File.ReadAllText(Cloud.Bin + "DataAccess/schema.sql") + seed);
            // The pwd parameter lets a test supply a wrong service password. ApplicationEnv shows
            // up as the [testenv] tag in log lines.
            File.WriteAllText(Cloud.Home + "/.config/cbu/containeraudit.yaml", $"""
                appSetting:
                  ApplicationEnv: testenv
                  MANAGEMENT_CONSOLE_container_audit_svc_user: svc
                  MANAGEMENT_CONSOLE_container_audit_svc_pwd: {pwd}
                  MANAGEMENT_CONSOLE_db: Data Source={_db}
                  GALLEREL_cloudauth_url: {cloud.Url}/v2.0
                  GALLEREL_cloudfiles_url: {cloud.Url}/v1
                """);
            var psi = new ProcessStartInfo("dotnet", Cloud.Bin + "container_audit.dll " + args)
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Redirecting HOME points the config lookup and the log file into the temp folder.
            psi.Environment["HOME"] = Cloud.Home;
            return Process.Start(psi);
        }

        (int Code, string Out, string Err) Run(string args, string input = "", string pwd = "pw", string seed = Seed)
        {
            var p = Start(args, pwd, seed);
            // Stderr is read asynchronously before stdin is written and stdout is read, so a full
            // pipe cannot block the child process.
            var err = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(input);
            // Closing stdin gives any prompt an end of input, which the confirm prompt treats as
            // no.
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, err.Result);
        }

        [Fact]
        public void ForceRecordsEachAgentAndSkipsAccountsThatFail()
        {
            // The counter shows five agents because agent 11 is flagged as deleted. Agent 40's
            // account 1005 differs from the logged-in account, so the cloud answers the HEAD with
            // 401. ghost is not in users.json, so that account fails and its second agent is
            // skipped.
            var r = Run("-f -v");
            Assert.Equal(0, r.Code);
            // Only agents 10 and 20 get rows; the counts match the files Cloud wrote.
            Assert.Equal("10:2:7 20:1:5", Snapshots());
            Assert.Contains("(1/5) recorded snapshot of 1001::10::ctnA (2 objects, 7 bytes)", r.Err);
            Assert.Contains("Container snapshots processed successfully.", r.Err);
            Assert.Contains($"(2/5) failed to record snapshot for 1005::40::ctnE (401 Unauthorized: HEAD {cloud.Url}/v1/1005/e_ctnE)", r.Err);
            Assert.Contains("(4/5) failed to record snapshot for 1003::30::ctnC (Couldn't auth ghost", r.Err);
            Assert.Contains("(5/5) skipping 1003::31::ctnD (account failed auth)", r.Err);
        }

        [Fact]
        public void DryRunWritesNothing()
        {
            // -n is the dry-run flag, so no rows are written and Snapshots returns "".
            var r = Run("-n -v");
            Assert.Equal(0, r.Code);
            Assert.Contains("(3/5) (not) recording snapshot of container: 1002::20::ctnB (dry run)", r.Err);
            Assert.Contains("Container snapshots (not) processed successfully (dry run)", r.Err);
            Assert.Equal("", Snapshots());
        }

        [Fact]
        public void ConsoleLevelsAndLogFile()
        {
            // Without -v, info-level progress lines stay off the console. The log file still
            // receives them at INFO, as the assertions on audit.log below show.
            Assert.DoesNotContain("(not) recording", Run("-n").Err);
            var debug = Run("-n -D");
            // -D writes the configuration dump to stdout and debug lines to stderr.
            Assert.StartsWith("Config Name:", debug.Out);
            Assert.Contains("DEBUG Executing in mode: DRYRUN", debug.Err);
            Assert.Contains(File.ReadLines(Cloud.Home + "/.cache/cbu/audit.log"),
                line => line.Contains("[testenv] INFO") && line.Contains("(not) recording"));
        }

        [Fact]
        public void SecondInstanceExits1WhileFirstWaitsAtPromptThenGoesOnWhenConfirmed()
        {
            // Started with no arguments, the run stops at a confirmation prompt. The prompt has no
            // newline, so stdout is read one character at a time until "[y/N] " appears.
            var first = Start("");
            var seen = "";
            for (int c; !seen.EndsWith("[y/N] ") && (c = first.StandardOutput.Read()) >= 0;)
                seen += (char)c;
            // The second run starts while the first still holds the mutex, so it must exit with 1.
            var second = Run("-n");
            first.StandardInput.WriteLine("Y");
            first.WaitForExit();
            Assert.Equal(1, second.Code);
            Assert.Contains("FATAL audit is already running", second.Err);
            Assert.Equal("Found 5 agent(s) for recording container snapshots. Queue agents ? [y/N] ", seen);
            Assert.Equal(0, first.ExitCode);
        }

        /// <summary>
        /// Each case pairs arguments with an expected stderr fragment and exit code. An empty input
        /// string means stdin closes at once, so an interactive prompt reads that as no. "-S 20 -L
        /// 1" is expected to reduce the count to (1/1), starting at agent 20.
        /// </summary>
        [Theory]
        [InlineData("-n -v -S 20 -L 1", "(1/1) (not) recording snapshot of container: 1002::20::ctnB", 0)]
        [InlineData("--help", "--skip-to", 0)]
        [InlineData("-n -f", "Conflicting options. Specify only one")]
        [InlineData("--bogus", "Option 'bogus' is unknown")]
        [InlineData("-c missing.yaml", "FATAL No such file exists missing.yaml")]
        [InlineData("-i", "User didn't confirm; aborting", 1, "n\n")]
        [InlineData("", "User didn't confirm; aborting")]
        [InlineData("-f", "FATAL Failed to authenticate as service user svc", 1, "", "bad")]
        [InlineData("-f", "FATAL No agents found", 1, "", "pw", "")]
        public void ExitCodeAndMessage(string args, string message, int code = 1, string input = "", string pwd = "pw", string seed = Seed)
        {
            var r = Run(args, input, pwd, seed);
            Assert.Equal(code, r.Code);
            Assert.Contains(message, r.Err);
        }
    }
}
