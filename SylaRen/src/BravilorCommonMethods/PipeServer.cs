/*
 * Accepts any number of UI clients on one named pipe by always keeping one server instance
 * waiting. When a client connects, its list entry is marked connected and the next waiting
 * instance is created. The list of (instance, connected) pairs is shared by the pipe threads under
 * a lock. Entries are never removed, so each handler's id stays a valid list index, and a closed
 * pipe only has its flag set back to false. SendMessageAsync sends to every connected entry. An
 * incoming string is either "LogRoll", which raises Program's roll event, or a JSON request
 * answered on a worker task to the instance that received it.
 */
using Clifton.Core.Pipes;
using Easy.Logger.Interfaces;
using MelleVan;
using MelleVan.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravilorCommonMethods
{
    /// <summary>
    /// Server end of the main service's pipe. Every connected client (UI) gets every message sent with
    /// SendMessageAsync; the UI's JSON requests are answered to the client that asked, under the request's Task.
    /// </summary>
    public class PipeServer
    {
        /// <summary>
        /// Named "Piper" in the log configuration and shared by every instance this server creates.
        /// </summary>
        private IEasyLogger logger;
        private string PipeName { get; set; }

        private ILogService logService = Easy.Logger.Log4NetService.Instance;

        /// <summary>
        /// Each entry is a server instance and whether a client is currently connected to it. The
        /// index is the id the event handlers capture, so entries are replaced in place and never
        /// removed or reordered.
        /// </summary>
        private List<Tuple<ServerPipe, bool>> ServerPipes = new List<Tuple<ServerPipe, bool>>();

        public PipeServer(string pipeName)
        {
            logger = logService.GetLogger("Piper");

            PipeName = pipeName;
            // Only the first waiting instance is created here; each later one comes from
            // ServerPipe_Connected.
            CreateServer(pipeName);
        }

        /// <summary>
        /// A new server instance waits for the next client after every connection.
        /// </summary>
        ServerPipe CreateServer(string PipeName)
        {
            // The callback given to the constructor starts the instance's string reader, which
            // raises DataReceived for each string read.
            ServerPipe serverPipe = new ServerPipe(PipeName, ar => { ar.StartStringReaderAsync(); });
            int id;
            lock (ServerPipes)
            {
                // The id is read and the entry added under one lock, so two instances created at
                // once cannot share an index. Example: with 3 entries, the new instance gets id 3
                // and sits at index 3.
                id = ServerPipes.Count;
                ServerPipes.Add(new Tuple<ServerPipe, bool>(serverPipe, false));
            }
            // The handlers capture the id and reach the entry through the list index, so a
            // replaced tuple is still found.
            serverPipe.DataReceived += (sender, e) => ServerPipe_DataReceived(sender, e, id);
            serverPipe.Connected += (s, e) => ServerPipe_Connected(s, e, id);
            serverPipe.PipeClosed += (s, e) => ServerPipe_PipeClosed(s, e, id);
            serverPipe.BeginWaitForConnection();
            logger.Debug("ServerPiper ctor: Pipe: " + PipeName + " created");
            return serverPipe;
        }

        void ServerPipe_PipeClosed(object sender, EventArgs e, int id)
        {
            // Only the flag is cleared and the instance stays in the list, so SendMessageAsync
            // skips it from then on; the list grows by one entry per connection.
            logger.Debug("Pipe: " + PipeName + " Client disconnected. Id in list: " + id.ToString());
            lock (ServerPipes)
                ServerPipes[id] = new Tuple<ServerPipe, bool>(ServerPipes[id].Item1, false);
        }

        void ServerPipe_Connected(object sender, EventArgs e, int id)
        {
            lock (ServerPipes)
                ServerPipes[id] = new Tuple<ServerPipe, bool>(ServerPipes[id].Item1, true);
            // A new waiting instance is needed because this one now belongs to its client; without
            // it, no further client could connect.
            CreateServer(PipeName);
            logger.Info("Pipe: " + PipeName + " Client connected. Id in list: " + id.ToString());
        }

        public async Task SendMessageAsync(string Message)
        {
            List<Tuple<ServerPipe, bool>> pipes;
            // The list is copied under the lock, so the writes, which may take time, run without
            // holding it and without the list changing mid-loop.
            lock (ServerPipes)
                pipes = new List<Tuple<ServerPipe, bool>>(ServerPipes);
            int i = 0;
            foreach (var srvp in pipes)
            {
                try
                {
                    // Only connected entries are written to. i counts every entry, so the logged
                    // server number is the list index.
                    if (srvp.Item2)
                    {
                        await srvp.Item1.WriteString(Message);
                        logger.Info("Message sent: " + Message + " From server: " + i.ToString());
                    }
                }
                catch (Exception e)
                {
                    // A failed write is logged, and the loop goes on to the remaining clients.
                    logger.Warn("SendMessage not sent. Message: " + Message + " From server: " + i.ToString() + " Exception Message: " + e.Message);
                }
                i++;
            }
        }

        private void ServerPipe_DataReceived(object sender, PipeEventArgs e, int id)
        {
            logger.Info("Pipe: " + PipeName + " ServerPipe DataReceived: " + e.String);
            // Only the exact string "LogRoll" triggers the roll; any other plain string is just
            // logged.
            if (e.String == "LogRoll")
            {
                Program.CallRollEvent(this, EventArgs.Empty);
            }
            else if (e.String.Contains("{"))
            {
                // Any string containing a brace is deserialized as a PiperMessage.
                var request = JsonConvert.DeserializeObject<PiperMessage>(e.String);
                // The reader thread is not held up while the request runs.
                Task.Run(() => AnswerAsync((ServerPipe)sender, request));
            }
        }

        /// <summary>
        /// Tasks are matched by prefix in the order shown, so a Task such as "ToggleDevice:x" is
        /// handled as ToggleDevice. An unknown task returns before the write, so its client gets no
        /// answer at all.
        /// </summary>
        private async Task AnswerAsync(ServerPipe client, PiperMessage request)
        {
            // The answer echoes the request's Task, which lets the client pair it with its
            // request. Result stays "OK" unless the catch below replaces it.
            var answer = new PiperMessage { Task = request.Task, Result = "OK" };
            try
            {
                if (request.Task.StartsWith("TestProxy"))
                {
                    // Reloads the settings so the call uses what is currently stored, not the
                    // values loaded when the service started.
                    Squirrel.Default.Reload();
                    var resp = await BravilorAPIShared.sayRogerAsync("TestProxy");
                    // The response object goes back serialized as JSON inside Data.
                    answer.Data = JsonConvert.SerializeObject(resp);
                }
                else if (request.Task.StartsWith("AddSingleDevice"))
                {
                    answer.Data = await new Discovery().AddSingleDeviceAsync(request.Data);
                }
                else if (request.Task.StartsWith("ToggleDevice"))
                {
                    answer.Data = await DeviceManagement.ToggleDevice(request.Data);
                }
                else if (request.Task.StartsWith("DeleteDevice"))
                {
                    answer.Data = await DeviceManagement.DeleteDevice(request.Data, false);
                }
                else if (request.Task.StartsWith("Discover"))
                {
                    // The UI saves the IP ranges and the discovery type just before asking.
                    Squirrel.Default.Reload();
                    // The asker gets a fixed text at once. The discovery runs on its own task, and
                    // its result goes to every connected client as a DiscoveryReturned message.
                    answer.Data = "A felderítés elindult.";
                    var _ = Task.Run(async () =>
                    {
                        string result;
                        try
                        {
                            result = await new Discovery().DiscoverAsync();
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Discovery asked by the UI failed: " + ex.Message);
                            // A failed run still sends DiscoveryReturned, with a fixed text as
                            // Data, so a waiting UI is told the run ended.
                            result = "Hiba történt!";
                        }
                        await SendMessageAsync(JsonConvert.SerializeObject(new PiperMessage { Task = "DiscoveryReturned", Result = "OK", Data = result }));
                    });
                }
                else
                    return;
            }
            catch (Exception ex)
            {
                // An exception from a known task turns the answer into Result "error" with a fixed
                // text, which is still written to the client.
                logger.Warn("Exception while answering " + request.Task + ": " + ex);
                answer.Result = "error";
                answer.Data = "Hiba történt!";
            }
            try
            {
                // A failed write, for example when the client has already disconnected, is only
                // logged.
                await client.WriteString(JsonConvert.SerializeObject(answer));
            }
            catch (Exception ex)
            {
                logger.Warn("Answer to " + request.Task + " not sent: " + ex.Message);
            }
        }
    }
}
