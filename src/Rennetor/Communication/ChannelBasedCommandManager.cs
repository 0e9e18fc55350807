using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rennetor.Communication
{
    public enum ClientType { JavaBridge }

    public interface ICommandAnswerHandler
    {
        void HandleAnswer(string answer);
    }

    public interface IClientBlocker
    {
        void BlockClient();
        void UnblockClient();
    }

    public interface ICommunicationErrorHandler
    {
        void HandleCommunicationError(Exception e);
    }

    /// <summary>
    /// Sends commands to the server over a channel that a subclass owns, and hands its answers on.
    /// A message to the server is one type byte and UTF-8 text; one from it is UTF-8 text.
    /// </summary>
    public abstract class ChannelBasedCommandManager
    {
        private enum MessageType : byte { Init = 0, Command = 1, ShutDown = 2 }

        private readonly bool blockClient;
        private readonly ICommandAnswerHandler[] answerHandlers;
        private readonly IClientBlocker clientBlocker;
        private readonly ICommunicationErrorHandler communicationErrorHandler;
        // Set while the answer to Init is awaited.
        private TaskCompletionSource<string> initAnswer;

        protected ChannelBasedCommandManager(bool blockClient, ICommandAnswerHandler[] answerHandlers, IClientBlocker clientBlocker, ICommunicationErrorHandler communicationErrorHandler)
        {
            this.blockClient = blockClient;
            this.answerHandlers = answerHandlers;
            this.clientBlocker = clientBlocker;
            this.communicationErrorHandler = communicationErrorHandler;
        }

        public abstract bool IsConnected { get; }

        public abstract void Dispose(bool onShutDown);

        protected abstract void WaitUntilConnected();

        // The subclass adds the frame.
        protected abstract void SendMessage(byte[] bytes, int length);

        protected abstract void ServerClose();

        protected abstract void ThrowInitFailException(string initFailMsg);

        public void SendCommand(string command)
        {
            Send(MessageType.Command, command);
        }

        protected void InitializeConnection(ClientType clientType)
        {
            if (blockClient)
            {
                clientBlocker.BlockClient();
            }
            try
            {
                WaitUntilConnected();
                TaskCompletionSource<string> answer = new TaskCompletionSource<string>();
                // Set before sending, so that a quick answer is not missed.
                initAnswer = answer;
                Send(MessageType.Init, clientType.ToString());
                string text = answer.Task.Result;
                // Null when the channel broke; Java's log has the details.
                if (text != "")
                {
                    ThrowInitFailException(text ?? "");
                }
            }
            finally
            {
                if (blockClient)
                {
                    clientBlocker.UnblockClient();
                }
            }
        }

        protected void HandleReceivedMessage(byte[] data)
        {
            string text = Encoding.UTF8.GetString(data);
            if (!AnswerInit(text))
            {
                foreach (ICommandAnswerHandler handler in answerHandlers)
                {
                    handler.HandleAnswer(text);
                }
            }
        }

        protected void HandleChannelException(Exception e)
        {
            if (!AnswerInit(null))
            {
                ServerClose();
                communicationErrorHandler.HandleCommunicationError(e);
            }
        }

        // Hands the text to a start that awaits the answer to Init; false when none does.
        private bool AnswerInit(string text)
        {
            TaskCompletionSource<string> answer = Interlocked.Exchange(ref initAnswer, null);
            answer?.SetResult(text);
            return answer != null;
        }

        protected void SendShutDownCmdManager()
        {
            Send(MessageType.ShutDown, "");
        }

        private void Send(MessageType type, string text)
        {
            MemoryStream message = new MemoryStream();
            message.WriteByte((byte)type);
            message.Write(Encoding.UTF8.GetBytes(text));
            SendMessage(message.GetBuffer(), (int)message.Length);
        }
    }
}
