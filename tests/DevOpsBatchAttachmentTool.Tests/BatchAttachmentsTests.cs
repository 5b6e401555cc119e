using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DevOpsServer;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Xunit;

namespace DevOpsBatchAttachmentTool.Tests
{
    // One class, so that the tests run one at a time: they use the statics and CsvErrorFile.csv.
    public class BatchAttachmentsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private string _url;

        // Starts the stand-in server on a free port and wires the client as Program.Main does.
        private StandInServer Connect(params int[] ids)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The collection path ends in a slash so that the server, which strips its own base
            // path, sees request paths such as _apis/wit/attachments.
            _url = $"http://localhost:{port}/DefaultCollection/";
            var server = new StandInServer(_url, "token", ids);
            server.Start();
            // The server compares only the part after the colon with its token, so the empty user
            // name still passes.
            VssConnection connection = new VssConnection(new Uri(_url), new VssBasicCredential(string.Empty, "token"));
            BatchAttachments._connection = connection;
            BatchAttachments._witClient = connection.GetClient<WorkItemTrackingHttpClient>();
            BatchAttachments._projectName = "Project";
            return server;
        }

        private static byte[] AttachedBytes(StandInServer server, int id)
        {
            // Assert.Single fails unless the item has exactly one relation; the attachment GUID is
            // the last url segment, as the server builds it.
            string url = (string)Assert.Single(server.WorkItems[id]["relations"].AsArray())["url"];
            return server.Attachments[Guid.Parse(url.Split('/').Last())];
        }

        // Runs the built program as a user does, with these answers as its whole input.
        private int RunProgram(string answers)
        {
            // The working directory is the test folder, so a relative folder answer such as
            // Attachments resolves inside it.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "DevOpsBatchAttachmentTool.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = _folder,
            };
            using Process program = Process.Start(start);
            // Both output streams are drained before input is written, so a full pipe cannot stall
            // the child; standard error is discarded.
            Task<string> output = program.StandardOutput.ReadToEndAsync();
            _ = program.StandardError.ReadToEndAsync();
            program.StandardInput.Write(answers);
            // Closing standard input gives the program end of input after the last answer.
            program.StandardInput.Close();
            bool ended = program.WaitForExit(30000);
            if (!ended)
            {
                // Killing the whole process tree keeps a hung run from outliving the test.
                program.Kill(true);
            }
            Assert.True(ended, "The program did not end: " + output.Result);
            return program.ExitCode;
        }

        [Fact]
        public void ProgramTakesItsAnswersAndEndsWhenInputEnds()
        {
            StandInServer server = Connect(101);
            Directory.CreateDirectory(Path.Combine(_folder, "Attachments"));
            File.WriteAllText(Path.Combine(_folder, "Attachments", "101"), "from the console");

            // Answers in order: folder, server URL, token, project name; this run's exit code is
            // not checked.
            RunProgram($"Attachments\n{_url}\ntoken\nProject\n");

            Assert.Equal("from the console"u8.ToArray(), AttachedBytes(server, 101));
            // With no input at all, the program must still end within the timeout and exit with 0.
            Assert.Equal(0, RunProgram(""));
        }

        [Fact]
        public void AttachesEachNumberedFileToItsWorkItem()
        {
            StandInServer server = Connect(101, 102);
            File.WriteAllText(Path.Combine(_folder, "101"), "first file");
            File.WriteAllText(Path.Combine(_folder, "102"), "second file");
            var batch = new BatchAttachments();

            batch.MatchWorkItem(_folder);

            Assert.Equal("first file"u8.ToArray(), AttachedBytes(server, 101));
            Assert.Equal("second file"u8.ToArray(), AttachedBytes(server, 102));
            Assert.Equal("AttachedFile", (string)server.WorkItems[101]["relations"][0]["rel"]);
            Assert.Equal(2, batch.AttachedItemCount);
        }

        [Fact]
        public void ListsOtherNamesAndLogsMissingWorkItems()
        {
            StandInServer server = Connect(101);
            File.WriteAllText(Path.Combine(_folder, "notes.txt"), "not a work item");
            File.WriteAllText(Path.Combine(_folder, "999"), "no such work item");
            File.WriteAllText(Path.Combine(_folder, "101"), "attached");
            // CsvErrorFile.csv persists across tests and runs, so the check counts lines added,
            // expecting one for 999.
            int logged = File.Exists("CsvErrorFile.csv") ? File.ReadAllLines("CsvErrorFile.csv").Length : 0;
            var batch = new BatchAttachments();

            batch.MatchWorkItem(_folder);

            // Only the non-numeric name is listed; 999 is numeric, so it is logged to the CSV
            // instead.
            Assert.Equal(new[] { "notes.txt" }, batch._cQdbidNotFound);
            Assert.DoesNotContain(server.Attachments.Values, bytes => bytes.SequenceEqual("not a work item"u8.ToArray()));
            Assert.Equal(logged + 1, File.ReadAllLines("CsvErrorFile.csv").Length);
            Assert.Equal("attached"u8.ToArray(), AttachedBytes(server, 101));
            Assert.Equal(1, batch.AttachedItemCount);
        }
    }
}
