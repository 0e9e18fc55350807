/*
 * Tests the Java command manager three ways. One test drives it over the pipes to the in-process
 * Java side and checks the calls the handlers see, in order. Another uses a manager subclass whose
 * SendMessage answers the start at once, to check that a refused or broken start throws. The last
 * runs the example program as a child process. The pipe test and the example run stay apart from
 * other tests, because pipes and Java are set up once per process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Rennetor.Communication;
using Rennetor.JavaCommunication;
using Xunit;

namespace Rennetor.Tests
{
    public class JavaBridgeCommandManagerTest
    {
        // The caller's part: records answers, "block", "unblock" and "error".
        private class Client : ICommandAnswerHandler, IClientBlocker, ICommunicationErrorHandler
        {
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();

            /// <summary>
            /// The call is recorded before the exception, so the pipe test sees "fail" followed by
            /// "error", and later answers still arrive.
            /// </summary>
            public void HandleAnswer(string answer) { Calls.Add(answer); if (answer == "fail") throw new Exception(); }
            public void BlockClient() { Calls.Add("block"); }
            public void UnblockClient() { Calls.Add("unblock"); }
            public void HandleCommunicationError(Exception e) { Calls.Add("error"); }

            // Throws after ten seconds rather than hang.
            public string[] Take(int count)
            {
                // Consumes items as it reads them and stops after count; if fewer arrive, the
                // token cancels the wait with an OperationCanceledException.
                return Calls.GetConsumingEnumerable(new CancellationTokenSource(10000).Token).Take(count).ToArray();
            }

            public JavaBridgeCommandManager Connect(List<string> jvmArgs)
            {
                return new JavaBridgeCommandManager(new ICommandAnswerHandler[] { this }, this, this, false, jvmArgs);
            }
        }

        // A server that answers Init with the given text, or breaks when it is null.
        private class InitAnswerManager : ChannelBasedCommandManager
        {
            private readonly string initAnswer;

            /// <summary>
            /// The answer handlers are null, which is safe because the only message is the Init
            /// answer, and AnswerInit takes it before any handler loop runs. blockClient is true,
            /// so the start records "block" and "unblock".
            /// </summary>
            public InitAnswerManager(string initAnswer, Client client) : base(true, null, client, client)
            {
                this.initAnswer = initAnswer;
                // The whole start runs on this thread. InitializeConnection sets the awaited task,
                // and Send reaches SendMessage, which sets the result before Task.Result is read.
                // With "Out of memory" the text is not empty, so an IOException with that message
                // is thrown. With null, HandleChannelException gives null, so the message is "".
                InitializeConnection(ClientType.JavaBridge);
            }

            public override bool IsConnected => true;
            public override void Dispose(bool onShutDown) {}
            protected override void WaitUntilConnected() {}
            protected override void ServerClose() {}
            protected override void ThrowInitFailException(string initFailMsg) { throw new IOException(initFailMsg); }

            /// <summary>
            /// The answer is given synchronously, inside Send. It works only because
            /// InitializeConnection stores the awaited task before sending.
            /// </summary>
            protected override void SendMessage(byte[] bytes, int length)
            {
                if (initAnswer == null)
                    HandleChannelException(new IOException());
                else
                    HandleReceivedMessage(Encoding.UTF8.GetBytes(initAnswer));
            }
        }

        // The pipes and Java are made once per process, so one method holds the order.
        [Fact]
        public void ManagersSendCommandsTakeOverThePipesAndSeeThemBreak()
        {
            Client first = new Client();
            List<string> jvmArgs = new List<string> { "-Xmx1g" };
            JavaBridgeCommandManager manager = first.Connect(jvmArgs);
            // The constructor keeps the caller's option and appends the temp-folder property after
            // it.
            Assert.Equal(new[] { "-Xmx1g", "-Dcs.tmpdir=" + Path.GetTempPath() }, jvmArgs);
            Assert.True(manager.IsConnected);
            manager.SendCommand("mesh");
            manager.SendCommand("fail");
            manager.SendCommand("lös");
            // The Java side echoes each command's text. The handler throws on "fail", which is
            // reported as "error", and "lös" still comes back intact, non-ASCII characters
            // included.
            Assert.Equal(new[] { "block", "unblock", "mesh", "fail", "error", "lös" }, first.Take(6));

            Client second = new Client();
            JavaBridgeCommandManager later = second.Connect(new List<string>());
            later.SendCommand("solve");
            Assert.Equal(new[] { "block", "unblock", "solve" }, second.Take(3));
            // Closing the Java side breaks the pipe under the second manager, which reports
            // exactly one "error".
            later.Dispose(true);
            JavaBridgeCommandManager.ExitJava();
            Assert.Equal(new[] { "error" }, second.Take(1));
            // A broken pipe is reported once, then the receiver waits for a new connection.
            Thread.Sleep(200);
            Assert.Empty(second.Calls);
            Assert.Empty(first.Calls);
        }

        [Theory]
        [InlineData("Out of memory", "Out of memory")]
        [InlineData(null, "")]
        public void RefusedOrBrokenStartFailsAndUnblocksTheClient(string initAnswer, string initFailMsg)
        {
            Client client = new Client();
            // Assert.Throws needs exactly IOException, and the message must match the text that
            // ThrowInitFailException was given.
            Assert.Equal(initFailMsg, Assert.Throws<IOException>(() => new InitAnswerManager(initAnswer, client)).Message);
            // The finally block in InitializeConnection records "unblock" even though the
            // constructor threw.
            Assert.Equal(new[] { "block", "unblock" }, client.Calls);
        }

        // In a process of its own, as the pipes and Java are made once per process.
        private static string RunExample(string arguments, string csRoot)
        {
            // The example's DLL must sit in the test output folder, which is used as the working
            // folder.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "JavaBridgeExample.dll " + arguments)
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // CSROOT replaces the install root, and a root that is not a folder makes the Java
            // start fail.
            if (csRoot != null)
                start.Environment["CSROOT"] = csRoot;
            Process process = Process.Start(start);
            // Error output comes first, so the assertions check it ahead of normal output.
            string output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + "exit " + process.ExitCode;
        }

        [Fact]
        public void ExampleAnswersCommandsOrTellsThatJavaIsMissing()
        {
            string n = Environment.NewLine;
            Assert.EndsWith("answer: mesh" + n + "answer: solve" + n + "exit 0", RunExample("mesh solve", null));
            // The constructor throws before the JVM options are printed, so only the error line
            // and exit code 1 appear.
            Assert.Equal("No Java runtime was found, as /no/root is no folder." + n + "exit 1", RunExample("mesh", "/no/root"));
        }
    }
}
