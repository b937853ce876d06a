/*
 * Runs the socket path against a real listener on port 9100 and the database path against a server
 * at Database, with one test per behaviour. The database is read and written directly through a
 * WebClient, so each assertion checks what FirebaseManager really stored or answered, not what it
 * reports.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POPsService.Models;
using POPsServiceClient;
using Xunit;

namespace POPsService.Tests
{
    // One class, so that no two tests use the socket port at once.
    public class POPsServiceTests
    {
        private const string Database = "http://127.0.0.1:9000";
        private readonly WebClient web = new WebClient { BaseAddress = Database };

        [Fact]
        public void StartWithoutRegistrationOpensNoSocketAndLogsNoError()
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "errlog.txt");
            // Deleting the log first means that a log left by an earlier run cannot make the
            // File.Exists check fail.
            File.Delete(log);
            new POPsService().OnDebug();
            Thread.Sleep(2000);
            Assert.False(File.Exists(log));
            // The connection is refused only if nothing is listening on the port, which is how the
            // test shows that no socket was opened.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", SocketManager.Port));
            Assert.Null(POPsService.GetUsername());
        }

        [Fact]
        public void SocketRunsCommandsUntilShutDown()
        {
            var socket = new SocketManager(TimeSpan.FromSeconds(5), new CommandsReceiver());
            socket.StartReceiving();
            using (var client = new TcpClient("127.0.0.1", SocketManager.Port))
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                Func<string, string, Response> ask = (command, query) =>
                {
                    writer.WriteLine(JsonConvert.SerializeObject(new Request { CommandName = command, CommandData = new[] { query } }));
                    return JsonConvert.DeserializeObject<Response>(reader.ReadLine());
                };
                ask("DBExec", "DROP TABLE IF EXISTS items; CREATE TABLE items (name TEXT)");
                // Json.NET reads an integer held in an object field as a long, so the single
                // inserted row comes back as 1L, not 1.
                Assert.Equal(1L, ask("DBExec", "INSERT INTO items VALUES ('tea')").CommandResult);
                // The DataTable comes back as a JArray of row objects, and element 0 is the first
                // row.
                Assert.Equal("tea", ((JArray)ask("DBSelect", "SELECT name FROM items").CommandResult)[0]["name"]);
                // "Format" is not a declared public method of CommandsReceiver, so the lookup
                // fails and the error flag is set.
                Assert.True(ask("Format", "C:").CommandProcessError);
                Assert.Contains("no such table", (string)ask("DBSelect", "SELECT * FROM missing").CommandResult);
            }

            // The port is taken, so InitSocket tries again.
            var second = new SocketManager(TimeSpan.Zero, null);
            second.StartReceiving();
            Assert.False(second.IsListening);

            socket.ShutdownListener();
            Assert.False(socket.IsListening);
            // After Stop the port refuses connections again.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", SocketManager.Port));
        }

        [Fact]
        public async Task DatabaseClearsAndMarksTheUser()
        {
            var firebase = new FirebaseManager(Database, "secret", TimeSpan.FromSeconds(5), new CommandsReceiver());
            // Storing a child under "clear" first gives ClearAll's DELETE something to remove; the
            // database returns "null" for a path that is empty.
            web.UploadString("clear/old.json", "PUT", "1");
            await firebase.ClearAll("clear");
            Assert.Equal("null", web.DownloadString("clear.json"));
            await firebase.SetConnectedUser("clear", true);
            Assert.Equal("true", web.DownloadString("clear/connected.json"));
            await firebase.SetConnectedUser("clear", false);
            Assert.Equal("false", web.DownloadString("clear/connected.json"));

            // A failing call throws, so that InitFirebase tries again.
            var closed = new FirebaseManager("http://127.0.0.1:1", "", TimeSpan.FromSeconds(5), null);
            // Nothing answers at this address, so the request fails and Send's
            // HttpRequestException reaches the caller.
            await Assert.ThrowsAsync<HttpRequestException>(() => closed.ClearAll("clear"));
        }

        [Fact]
        public async Task DatabaseAnswersRequestsUntilDisposed()
        {
            var firebase = new FirebaseManager(Database, "secret", TimeSpan.FromSeconds(5), new CommandsReceiver());
            await firebase.ClearAll("listen");
            firebase.StartReceiveRequestFrom("listen");
            web.UploadString("listen/requests/r1.json", "PUT", "{\"CommandName\":\"DBSelect\",\"CommandData\":[\"SELECT 6 * 7 AS a\"]}");
            // Three seconds covers at least one full round of the one-second polling loop.
            await Task.Delay(3000);
            // The query 6 * 7 gives 42, read from column "a" of the first row of the stored
            // response.
            Assert.Equal(42, (int)JObject.Parse(web.DownloadString("listen/responses/r1.json"))["CommandResult"][0]["a"]);
            // The request is deleted once its response has been written.
            Assert.Equal("null", web.DownloadString("listen/requests.json"));

            firebase.DisposeResponseListener("listen");
            // The extra wait lets any round already under way finish, since the loop checks its
            // token only before each round.
            await Task.Delay(1500);
            web.UploadString("listen/requests/r2.json", "PUT", "{\"CommandName\":\"DBSelect\"}");
            await Task.Delay(2500);
            // No round runs after disposal, so r2 gets no response.
            Assert.Equal("null", web.DownloadString("listen/responses/r2.json"));
        }
    }
}
