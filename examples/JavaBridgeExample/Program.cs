/*
 * Starts a Java connection, sends each command-line argument to Java as a command, and prints each
 * answer. Program serves the manager as its answer handler, client blocker and error handler.
 * HandleAnswer releases a semaphore that Main waits on after each send, so each command is
 * answered before the next one goes out. A CsException prints its message and returns exit code 1.
 * Otherwise the manager is disposed, Java exits and Main returns 0.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RallaVik;
using Rennetor.Communication;
using Rennetor.JavaCommunication;

namespace JavaBridgeExample
{
    /// <summary>
    /// Sends each argument to Java as a command and prints the answers.
    /// </summary>
    public class Program : ICommandAnswerHandler, IClientBlocker, ICommunicationErrorHandler
    {
        private readonly SemaphoreSlim answered = new SemaphoreSlim(0);

        public void HandleAnswer(string answer)
        {
            Console.WriteLine("answer: " + answer);
            answered.Release();
        }

        public void BlockClient()
        {
            Console.WriteLine("client blocked");
        }

        public void UnblockClient()
        {
            Console.WriteLine("client unblocked");
        }

        public void HandleCommunicationError(Exception e)
        {
            Console.Error.WriteLine(e.Message);
        }

        public static int Main(string[] args)
        {
            Program program = new Program();
            List<string> jvmArgs = new List<string>();
            try
            {
                JavaBridgeCommandManager manager = new JavaBridgeCommandManager(new ICommandAnswerHandler[] { program }, program, program, false, jvmArgs);
                // The list goes in empty and is printed after construction, so it shows the
                // options the manager added; the test expects it to gain "-Dcs.tmpdir=" and the
                // temp path.
                Console.WriteLine("JVM options: " + string.Join(" ", jvmArgs));
                foreach (string command in args)
                {
                    manager.SendCommand(command);
                    program.answered.Wait();
                }
                manager.Dispose(true);
                JavaBridgeCommandManager.ExitJava();
                return 0;
            }
            catch (CsException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
