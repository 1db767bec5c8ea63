using Clifton.Core.Pipes;
using Easy.Logger.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SylaRenUpdaterService
{
    class PipeServer
    {
        private IEasyLogger logger;
        public static event EventHandler RollEvent = delegate { };
        private string PipeName { get; set; }

        private ILogService logService = Easy.Logger.Log4NetService.Instance;

        private List<Tuple<ServerPipe, bool>> ServerPipes = new List<Tuple<ServerPipe, bool>>();

        public PipeServer(string pipeName)
        {
            logger = logService.GetLogger("Piper");

            PipeName = pipeName;
    	    CreateServer(pipeName);
        }

        /// <summary>
        /// Create a server instance, begin waiting for a client connection.
        /// Return this instance.
        /// </summary>
        ServerPipe CreateServer(string PipeName)
        {
            // Pass the delegate to the pipe. We want the same string read and used for all clients connected to a single pipe.
            // All the servers instances get the same Action<T>, so if all calls from all clients should be send to all Clients DataReceived
            // this is the implementation.
            ServerPipe serverPipe = new ServerPipe(PipeName, ar => { ar.StartStringReaderAsync(); });
            // keep track of the server pipe their status, so we can send messages to the connected client(s)
            // When the server is created, the status is initialized to false. When the client connects, the item2 status is set to true
            // With tuple we store that the pipe is connected or not. If not we shouldnt send a message.
            int id = this.ServerPipes.Count ; // length is the actual orde
            serverPipe.DataReceived += (sender, e) => ServerPipe_DataReceived(sender, e, id);
            serverPipe.Connected += (s, e) => ServerPipe_Connected(s, e, id);
            // if client doesn't respond closed the pipe
            serverPipe.PipeClosed += (s, e) => ServerPipe_PipeClosed(s, e, id);
            serverPipe.BeginWaitForConnection();
                logger.Debug("ServerPiper ctor: Pipe: " + PipeName + " created");
            ServerPipes.Add(new Tuple<ServerPipe, bool>(serverPipe, false));
            return serverPipe;
        }

        void ServerPipe_PipeClosed(object sender, EventArgs e,int id)
        {
            logger.Debug("Pipe: " + PipeName + "Client disconnected. Id in list: " + id.ToString());
            ServerPipes[id]=new Tuple<ServerPipe, bool> (ServerPipes[id].Item1, false);
        }

        void ServerPipe_Connected(object sender, EventArgs e, int id)
        {
            CreateServer(PipeName);// to be able to interact with multiple clients this server should be recreate to make it wait for connecting others, after it is connected
            // If a Client connects 
            ServerPipes[id] = new Tuple<ServerPipe, bool>(ServerPipes[id].Item1, true);
            logger.Info("Pipe: " + PipeName + "Client connected. Id in list: " + id.ToString());
        }
        // It is public so it can be waited. async and wait are ineffective
        public async Task SendMessage(string Message)
        {
            int i = 0;
            foreach (var srvp in ServerPipes.ToArray())
            {
                try
                {
                    if (srvp.Item2)
                    {
                        await srvp.Item1.WriteString(Message);
                        logger.Info("Message sent: " + Message + " From server: " + i.ToString());
                    }
                    else
                    {
                            logger.Info("Message was NOT sent: " + Message + " From server: " + i.ToString());
                    } 
                }
                catch (Exception e)
                {
                    logger.Warn("SendMessage not sent. MEssage: " + Message + " From server: " + i.ToString() + "Exception Message: " + e.Message);
                }
                i++;
            }
        }   
        
        private void ServerPipe_DataReceived(object sender, PipeEventArgs e, int id)
        {
            logger.Info("Pipe: " + PipeName + "ServerPipe DataReceived" + e.String);
            if (e.String=="LogRoll")
            {
                RollEvent(null, EventArgs.Empty);
            }
            if (e.String == "SecondInteractiveInstanceTry")
            {
                int i = 0;
                Task.Delay(1000).Wait();
                foreach (var srvp in ServerPipes.ToArray())
                {
                    if (srvp.Item2)
                    {
                        try
                        {
                            srvp.Item1.WriteString("SecondInteractiveInstanceTryCreateAndShow").Wait();
                            logger.Info("Sent SecondInteractiveInstanceTryCreateAndShow request to client. Server id: " +i);
                        }
                        catch (Exception ex)
                        {
                            logger.Info("Sent SecondInteractiveInstanceTryCreateAndShow exception: "+ex.Message+ "Server id: " + i);
                        }
                    }
                    i++;
                }
            }
        }
    }
}
