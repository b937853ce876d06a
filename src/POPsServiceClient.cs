/*
 * Exposes database commands to remote callers by two routes that share one CommandsReceiver: a TCP
 * socket that takes one JSON Request per line and answers with one JSON Response per line, and a
 * REST database (paths ending in .json with an auth query) that is polled once a second for
 * requests stored under a user. The receiver looks up a public method by the request's command
 * name, invokes it with the request's data, and turns any failure into an error Response.
 * SocketManager listens only between StartReceiving and ShutdownListener. FirebaseManager keeps
 * one cancellation source per user between StartReceiveRequestFrom and DisposeResponseListener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using POPsService.Models;
using ZENMETOR.Util;

namespace POPsServiceClient
{
    /// <summary>
    /// Any public instance method declared here can be named by a remote request; DeclaredOnly
    /// keeps inherited ones such as ToString out of reach.
    /// </summary>
    public class CommandsReceiver
    {
        public Response Receive(Request request)
        {
            try
            {
                // A null name, an unknown name or an overloaded method name makes this line throw,
                // and the catch below turns that into an error Response.
                var method = GetType().GetMethod(request.CommandName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    ?? throw new MissingMethodException($"Unknown command: {request.CommandName}");
                // The elements of CommandData become the method's arguments in order, so ["SELECT
                // 1"] matches DBSelect(string); a wrong count or type makes Invoke throw.
                return new Response { CommandResult = method.Invoke(this, request.CommandData) };
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException thrown by Invoke, so the
                // caller sees the command's own message, such as SQLite's "no such table".
                return new Response { CommandProcessError = true, CommandResult = ex.GetBaseException().Message };
            }
        }

        /// <summary>
        /// Json.NET writes the returned DataTable as an array of row objects, such as [{"a":42}].
        /// </summary>
        public DataTable DBSelect(string query) => clsDBProcess.DBSelect(query, true);

        public int DBExec(string query) => clsDBProcess.DBExec(query, true);
    }

    public class SocketManager
    {
        public const int Port = 9100;
        private readonly TimeSpan timeout;
        private readonly CommandsReceiver receiver;
        private TcpListener listener;

        public SocketManager(TimeSpan timeout, CommandsReceiver receiver)
        {
            this.timeout = timeout;
            this.receiver = receiver;
        }

        public bool IsListening { get; private set; }

        public void StartReceiving()
        {
            // The listener is kept in a field so that ShutdownListener can stop it, and
            // IPAddress.Any accepts connections on every interface.
            var server = listener = new TcpListener(IPAddress.Any, Port);
            try
            {
                server.Start();
            }
            catch (SocketException)
            {
                // If the port is already taken, Start throws and the method returns with
                // IsListening still false, so the caller can try again later.
                return;
            }
            IsListening = true;
            // Ends when the listener is stopped and AcceptTcpClientAsync throws.
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await server.AcceptTcpClientAsync();
                    // Each client runs on its own task, so a slow client does not hold up
                    // accepting others.
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>
        /// Connections that were already accepted keep being served until their clients close or
        /// time out.
        /// </summary>
        public void ShutdownListener()
        {
            listener?.Stop();
            IsListening = false;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                // A 5-second timeout gives 5000 ms on every read and write, and a client that
                // stays silent longer ends its connection. TimeSpan.Zero gives 0, which the socket
                // treats as no timeout.
                client.SendTimeout = client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
                string line;
                // ReadLine returns null when the client closes its side of the connection, which
                // ends the loop.
                while ((line = reader.ReadLine()) != null)
                {
                    var request = JsonConvert.DeserializeObject<Request>(line);
                    request.SourceAddress = client.Client.RemoteEndPoint.ToString();
                    writer.WriteLine(JsonConvert.SerializeObject(receiver.Receive(request)));
                }
            }
        }
    }

    public class FirebaseManager
    {
        private readonly string url, secret;
        private readonly HttpClient http;
        private readonly CommandsReceiver receiver;
        private readonly ConcurrentDictionary<string, CancellationTokenSource> listeners = new ConcurrentDictionary<string, CancellationTokenSource>();

        public FirebaseManager(string url, string secret, TimeSpan timeout, CommandsReceiver receiver)
        {
            this.url = url;
            this.secret = secret;
            http = new HttpClient { Timeout = timeout };
            this.receiver = receiver;
        }

        public Task ClearAll(string user) => Send(HttpMethod.Delete, user);

        public Task SetConnectedUser(string user, bool connected) => Send(HttpMethod.Put, $"{user}/connected", connected);

        public void StartReceiveRequestFrom(string user)
        {
            var stop = listeners[user] = new CancellationTokenSource();
            Task.Run(async () =>
            {
                // The token is checked only before each round, so a round that has already begun
                // still finishes.
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        // The GET returns an object keyed by request id, or the text "null" when
                        // there are none; "null" deserializes to null, so the next line falls back
                        // to an empty dictionary.
                        var requests = JsonConvert.DeserializeObject<Dictionary<string, Request>>(await Send(HttpMethod.Get, $"{user}/requests"));
                        foreach (var request in requests ?? new Dictionary<string, Request>())
                        {
                            // The response is written before the request is deleted. If the delete
                            // fails, the request is answered again in the next round; if the PUT
                            // fails, the request stays and is retried.
                            await Send(HttpMethod.Put, $"{user}/responses/{request.Key}", receiver.Receive(request.Value));
                            await Send(HttpMethod.Delete, $"{user}/requests/{request.Key}");
                        }
                    }
                    catch
                    {
                        // Tried again in the next round.
                    }
                    await Task.Delay(1000);
                }
            });
        }

        public void DisposeResponseListener(string user)
        {
            // An unknown user is ignored.
            if (listeners.TryRemove(user, out var stop))
                stop.Cancel();
        }

        private async Task<string> Send(HttpMethod method, string path, object body = null)
        {
            // For the path "listen/requests/r1", the URL is
            // {url}/listen/requests/r1.json?auth={secret}.
            var message = new HttpRequestMessage(method, $"{url}/{path}.json?auth={secret}");
            if (body != null)
                message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await http.SendAsync(message))
            {
                // A status outside 2xx throws HttpRequestException to callers such as ClearAll;
                // the polling loop swallows it instead.
                return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
            }
        }
    }
}
