/*
 * Keeps a client connection to a named pipe on the local machine and routes what arrives on it.
 * CreateClient polls every three seconds on a background task until the pipe exists, then
 * connects. When the pipe closes, the token is cancelled and a fresh client is built the same way.
 * Every incoming string is acknowledged: JSON strings become PiperMessage objects that are stored
 * by Task and dispatched, and plain strings are treated as commands. SendMessageGetAnswerAsync
 * pairs a request with its reply by adding a random suffix to Task and waiting for a stored
 * message under that key.
 */
using Clifton.Core.Pipes;
using Easy.Logger.Interfaces;
using Easy.Logger;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;

namespace MelleVan
{
    public class DiscoveryReturnedEventArgs : EventArgs
    {
        public PiperMessage ResultPipeMessage { get; set; }
    }
    public class PipeClient
    {
        private ILogService logService = Log4NetService.Instance;
        private IEasyLogger logger;

        public string PipeName { get; set; }

        private ClientPipe clientPipe;

        private CancellationTokenSource cts;

        /// <summary>
        /// These events are static, so a handler attached once hears messages from every PipeClient
        /// instance. They are raised with a null sender.
        /// </summary>
        public static event EventHandler ShutdownReceivedEvent;
        public static event EventHandler CreateAndShowReceived;
        public static event EventHandler<DiscoveryReturnedEventArgs> DiscoveryReturned;
        /// <summary>
        /// Incoming JSON messages keyed by Task. For duplicate keys the first one is kept. Only
        /// SendMessageGetAnswerAsync removes entries, so messages nobody waits for stay here.
        /// </summary>
        private ConcurrentDictionary<string, PiperMessage> PiperMessagePipe = new ConcurrentDictionary<string, PiperMessage>();

        public PipeClient(string pipeName)
        {
            logger = logService.GetLogger("PiperClient");
            logger.Info("I am in PiperClient!");
            PipeName = pipeName;
            cts = new CancellationTokenSource();
            CreateClient(PipeName);
        }

        private void CreateClient(string PipeName)
        {
            // "." names the local machine as the pipe server's host.
            clientPipe = new ClientPipe(".", PipeName, p => { p.StartStringReaderAsync(); });
            clientPipe.DataReceived += ClientPipe_DataReceived;
            clientPipe.PipeClosed += ClientPipe_PipeClosed;


            Task.Run(() =>
            {
                while (NamedPipeCheck.NamedPipeDoesNotExist(PipeName))
                {
                    Task.Delay(3000).Wait();
                }
                logger.Trace(PipeName + " pipe maybe exists!" +
                    NamedPipeCheck.NamedPipeDoesNotExist(PipeName).ToString());
                clientPipe.Connect();
            }, cts.Token);
        }

        /// <summary>
        /// Runs each time the server side goes away, so the client keeps reconnecting. The new
        /// CreateClient call again waits for the pipe to reappear before connecting.
        /// </summary>
        private void ClientPipe_PipeClosed(object sender, EventArgs e)
        {
            cts.Cancel();
            logger.Warn("Pipe server disconnected. Creating new connection.");
            cts = new CancellationTokenSource();
            CreateClient(PipeName);
        }

        private void ClientPipe_DataReceived(object sender, PipeEventArgs e)
        {
            logger.Info("Pipe data received: " + e.ToString() + " " + e.String);
            clientPipe.WriteString("Message received!");

            // A '{' anywhere in the string marks it as a JSON PiperMessage. Any other string is
            // matched whole against the command names in the else branch.
            if (e.String.Contains("{"))
            {
                var message = JsonConvert.DeserializeObject<PiperMessage>(e.String,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                if (!PiperMessagePipe.ContainsKey(message.Task))
                {
                    PiperMessagePipe.TryAdd(message.Task, message);
                }

                if (message.Task == "LocalDbSaved")
                {
                    Program.CallLocalDbChangedEvent(this, message.Data);
                    
                }
                if (message.Task == "DiscoveryReturned")
                {
                    DiscoveryReturned?.Invoke(null, new DiscoveryReturnedEventArgs() { ResultPipeMessage = message });
                }

                if(message.Task == "NotificationMessage")
                {
                    // The Data of a notification is itself a JSON-encoded UIMessage, so it is
                    // deserialized a second time.
                    var uim = JsonConvert.DeserializeObject<UIMessage>(message.Data);
                    if(uim.Muteable)
                    {
                        // A muteable message is shown at most once per three hours for the same
                        // text. If it is shown at hour 0, a repeat at hour 2 is dropped, while one
                        // at hour 4 is shown and restarts the window. Non-muteable messages skip
                        // this check.
                        if(Program.ShownMutableNotifications.ContainsKey(uim.Message))
                        {
                            if (Program.ShownMutableNotifications[uim.Message].AddHours(3) > DateTime.Now)
                            {
                                return;
                            }
                            else
                            {
                                Program.ShownMutableNotifications[uim.Message] = DateTime.Now;
                            }
                        }
                        else
                        {
                            Program.ShownMutableNotifications.Add(uim.Message, DateTime.Now);
                        }
                    }
                    // uim.Message is a key into UIMessages.UiStrings. The balloon timeout is 60000
                    // ms. Under Mono a balloon is painted only by the thread that owns the tray icon.
                    Program.devListForm.BeginInvoke(new Action(() => Program.notifyIcon1.ShowBalloonTip(60000, "SylaRen Windows Kliens", 
                        UIMessages.UiStrings[uim.Message],
                        ToolTipIcon.Warning)));
                }
            }
            else
            {
                if (e.String == "ShutdownSylaRen")
                {
                    ShutdownReceivedEvent?.Invoke(null, EventArgs.Empty);
                }
                if (e.String == "SecondInteractiveInstanceTryCreateAndShow")
                {
                    CreateAndShowReceived?.Invoke(null, EventArgs.Empty);
                }

                if (e.String == "LogRoll")
                {
                    Program.CallRollEvent(this, EventArgs.Empty);
                    logger.Info("Log rolled!");
                }
            }
        }


        public async Task SendMessage(string Message)
        {
            await clientPipe.WriteString(Message).ConfigureAwait(false);
        }

        public async Task<PiperMessage> SendMessageGetAnswerAsync(PiperMessage pm, int TimeOutSeconds)
        {
            // Appends a number from 0 to 999999, so a Task of "Scan" goes out as, say,
            // "Scan482913". The reply must carry that exact Task for the wait below to find it.
            // The caller's object is changed in place.
            pm.Task = pm.Task + new Random().Next(0, 1000000).ToString();
            try
            {
                await SendMessage(JsonConvert.SerializeObject(pm)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Warn("Exception while sending pipe message from UI. MEssage:" + e.Message);
                // Send failures come back as a result object rather than an exception, with Result
                // "exception" and a user-facing text in Data.
                return new PiperMessage { Result = "exception", Data = "A SylaRen felhasználói felülete nem " +
                    "tudott csatlakozni a háttérben futó SylaRen Windows Service-hez! " +
                    "Ellenőrizze a Windows beállításokban, hogy fut e a szolgáltatás. " +
                    "Próbálja meg leállítani és újraindítani a SylaRen felhasználói felületét. " +
                    "(Zárja be az értesítési területen)"};
            }

            // The map is checked TimeOutSeconds + 1 times, one second apart. With 3, the checks
            // fall at about 0, 1, 2 and 3 seconds, and the timeout result follows the fourth
            // delay. A negative value times out without checking.
            while (TimeOutSeconds >= 0)
            {
                if (PiperMessagePipe.ContainsKey(pm.Task))
                {
                    PiperMessage result = null;
                    // The entry is removed once read so the key does not linger. The error result
                    // is reached only if another reader took the entry between ContainsKey and
                    // TryGetValue.
                    if (PiperMessagePipe.TryGetValue(pm.Task, out result))
                    {
                        PiperMessagePipe.TryRemove(pm.Task, out result);
                        return result;
                    }
                    return new PiperMessage() { Result = "error", Data = "Hiba történt!" };
                }
                else
                {
                    TimeOutSeconds--;
                    await Task.Delay(1000);
                }
            }
            return new PiperMessage() { Result = "timeout", Data = "Időtúllépés!" };
        }

    }
    /// <summary>
    /// Task selects how the receiver handles the message and, for request/reply pairs, matches the
    /// reply to its request. Result carries a status such as "exception", "error" or "timeout".
    /// </summary>
    public class PiperMessage
    {
        public string Task { get; set; }
        public string Data { get; set; }
        public string Result { get; set; }
    }
}
