/*
 * Connects this process to a Java bridge over three named pipes whose names come from the process
 * ID: an inbound pipe read on a background thread, an outbound pipe for messages, and a dummy
 * pipe. The pipes and the receiver are static, so only the first manager creates them and starts
 * the bridge; later managers just point the receiver at themselves. Outgoing messages are written
 * under a lock as a 4-byte length followed by the payload. The receiver loop reads them back the
 * same way and passes each message, or any read exception, to the current manager.
 */
using Rennetor.Communication;
using RallaVik;
using JavaBridge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using System.Reflection;

namespace Rennetor.JavaCommunication
{
    public  class JavaBridgeCommandManager :  ChannelBasedCommandManager
    {
        /// <summary>
        /// Static, so the pipes outlive any single manager and can be reused after an abnormal
        /// close.
        /// </summary>
        static private JavaBridgeDataReceiver dataReceiver;
        static private NamedPipeServerStream dataSender;
        static private NamedPipeServerStream dummy;

        /// <summary>
        /// Keeps the length prefix and payload of two concurrent sends from interleaving on the
        /// pipe.
        /// </summary>
        private readonly object syncLock = new object();

        public JavaBridgeCommandManager(ICommandAnswerHandler[] answerHandlers, IClientBlocker clientBlocker, ICommunicationErrorHandler communicationErrorHandler, bool devPlugins, List<string> jvmArgs)
            : base(true, answerHandlers, clientBlocker, communicationErrorHandler)
        {

            if (dataReceiver == null)
            {
                int processID = Process.GetCurrentProcess().Id;
                // For process 1234 the pipes become "comsolpipe1234server2client",
                // "comsolpipe1234client2server" and "comsolpipe1234dummy", so the bridge receives
                // only the base name.
                string pipeName = "comsolpipe" + processID;
                dataReceiver = new JavaBridgeDataReceiver(pipeName + "server2client", this);
                Thread dataReceiverThread = new Thread(dataReceiver.StartPipeServer);
                // A background thread does not keep the process alive once the foreground threads
                // end.
                dataReceiverThread.IsBackground = true;
                dataReceiverThread.Start();
                //Start the named pipe for sending messages to java.
                dataSender = new NamedPipeServerStream(pipeName + "client2server", PipeDirection.Out, 1);
                // Start a dummy pipe, so that the java bridge client is initiated
                dummy = new NamedPipeServerStream(pipeName + "dummy", PipeDirection.Out, 1);
                // Be sure to tell the java bridge where all client data are located in the file system.
                SystemUtil.SetProperty("cs.tmpdir", SystemUtil.GetSystemTempDir());
                
                // This runs after cs.tmpdir is set, so that property is among those passed to the
                // JVM.
                InitBridge(pipeName, devPlugins, jvmArgs);
            }
            else // We have already established a stream to Java - but we have closed it on an un-normal way;
                //  so now we will just add the new answer handler and connect to the old pipes.
            {
                dataReceiver.CommandManager = this;
            }

            InitializeConnection(ClientType.JavaBridge);
        }

        /// <summary>
        /// Appends every system property to the caller's jvmArgs list as "-Dkey=value" before
        /// starting the bridge.
        /// </summary>
        private void InitBridge(string pipeName, bool devPlugins, List<string> jvmArgs)
        {
            string csRoot = SystemUtil.GetCsRoot();
            string nativePath = Path.GetDirectoryName(Assembly.GetAssembly(GetType()).Location);

            foreach (string key in SystemUtil.GetPropertiesKeys())
            {
                string val = SystemUtil.GetProperty(key);
                jvmArgs.Add("-D" + key + "=" + val);
            }

            try
            {
                JavaBridge.JavaBridge.Initialize(csRoot, nativePath, pipeName, jvmArgs, devPlugins);
            } catch (Exception e)
            {
                // Check if this is an expected exception. Turn into a CsException if it is.
                string msg = e.Message;
                string expectedStr = "JVM_NOT_FOUND: ";

                // For example, "JVM_NOT_FOUND: x" becomes a CsException with message "#x". Any
                // other error is rethrown with its stack intact.
                if (msg.StartsWith(expectedStr))
                {
                    msg = msg.Substring(expectedStr.Length);
                    throw new CsException("#" + msg, e);
                } else
                {
                    throw;
                }
            }

        }

        protected override void WaitUntilConnected()
        {
            // Blocks until Java connects to the outbound pipe. The dummy pipe is disposed only on
            // that first connection, and later calls skip this block.
            if (!dataSender.IsConnected)
            {
                dataSender.WaitForConnection();
                dummy.Dispose();
                dummy = null;
            }
        }

        protected override void SendMessage(byte[] bytes, int length)
        {
            lock(syncLock)
            {
                // The prefix encodes length, not bytes.Length, so only the first length bytes of
                // the buffer are sent.
                byte[] data = BitConverter.GetBytes(length);
                dataSender.Write(data, 0, data.Length);
                dataSender.Write(bytes, 0, length);
            }
        }

        public void DataReceived(byte[] data)
        {
            HandleReceivedMessage(data);
        }

        public void ReceiveExceptionOccurred(Exception e)
        {
            HandleChannelException(e);
        }

        public override void Dispose(bool onShutDown)
        {
            // When not shutting down, nothing is sent or closed, so a later manager can reuse the
            // pipes.
            if (onShutDown)
            {
                SendShutDownCmdManager();
            }
        }

        protected override void ServerClose() {}

        public override bool IsConnected
        {
            get { return dataSender.IsConnected; }
        }

        protected override void ThrowInitFailException(string initFailMsg) {
            const string msg = "Fatal_error_when_starting_program";
            CsException ex = new CsException(msg);
            // An empty initFailMsg adds nothing. Otherwise the message is appended after a "#"
            // marker, followed by the log directory under the settings folder.
            if (initFailMsg.Length > 0)
            {
                ex.AppendMessage("#" + initFailMsg);
            }
            String logDir = Path.Combine(SystemUtil.getSettingsDirName(), "logs");
            ex.AppendMessage("For_details_see_the_log_file_in_COMSOLs_preferences_folder");
            ex.AppendMessage("#" + logDir);
            ex.ExitOnClose = true;
            throw ex;
        }

        public static void ExitJava()
        {
            JavaBridge.JavaBridge.ExitJava();
        }
    }

    public class JavaBridgeDataReceiver
    {
        /// <summary>
        /// The setter is public so that the constructor of a later manager can redirect delivery.
        /// The getter is private.
        /// </summary>
        public JavaBridgeCommandManager CommandManager { private get; set; }
        NamedPipeServerStream pipeServer;

        public JavaBridgeDataReceiver(string pipeName, JavaBridgeCommandManager commandManager)
        {
            CommandManager = commandManager; 
            pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, 1);
        }

        public void StartPipeServer()
        {
            BinaryReader br = new BinaryReader(new BufferedStream(pipeServer, BUFSIZE));
            while (true)
            {
                try {
                    // After a disconnect, the loop waits here for Java to reconnect.
                    if (!pipeServer.IsConnected)
                        pipeServer.WaitForConnection();

                    //Read message from java;
                    int messageSize = br.ReadInt32();
                    // ReadBytes returns fewer bytes than requested if the pipe ends early.
                    byte[] data = br.ReadBytes(messageSize);
                    if (data.Length < messageSize)
                        throw new EndOfStreamException();
                    CommandManager.DataReceived(data);
                }
                catch (Exception e) {
                    // Only end-of-stream drops the connection so that a new client can attach.
                    // Other errors leave it open, and the loop never exits.
                    if (e is EndOfStreamException)
                        pipeServer.Disconnect();
                    CommandManager.ReceiveExceptionOccurred(e);
                }
            }
        }

        static private int BUFSIZE = 16384;
    }
}
