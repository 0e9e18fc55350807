// Stand-in for the native Java bridge, which runs Java in this process. It starts no Java: a
// thread takes Java's side of the pipes and answers each message itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace JavaBridge
{
    public static class JavaBridge
    {
        private static NamedPipeClientStream dummy, reader, writer;

        public static void Initialize(string csRoot, string nativePath, string pipeName, List<string> jvmArgs, bool devPlugins)
        {
            if (!Directory.Exists(csRoot))
            {
                throw new Exception("JVM_NOT_FOUND: No Java runtime was found, as " + csRoot + " is no folder.");
            }
            new Thread(() => Serve(pipeName)) { IsBackground = true }.Start();
        }

        public static void ExitJava()
        {
            dummy?.Dispose();
            reader?.Dispose();
            writer?.Dispose();
        }

        private static NamedPipeClientStream Connect(string name, PipeDirection direction)
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, direction);
            pipe.Connect();
            return pipe;
        }

        private static void Serve(string pipeName)
        {
            try
            {
                dummy = Connect(pipeName + "dummy", PipeDirection.In);
                reader = Connect(pipeName + "client2server", PipeDirection.In);
                writer = Connect(pipeName + "server2client", PipeDirection.Out);
                BinaryReader input = new BinaryReader(reader);
                BinaryWriter output = new BinaryWriter(writer);
                while (true)
                {
                    byte[] message = input.ReadBytes(input.ReadInt32());
                    // Init is accepted with an empty answer and a Command answered with its
                    // own text; ShutDown gets no answer.
                    int length = message[0] == 1 ? message.Length - 1 : 0;
                    if (message[0] != 2)
                    {
                        output.Write(length);
                        output.Write(message, 1, length);
                    }
                }
            }
            catch (Exception)
            {
                // ExitJava or the program closed the pipes.
            }
        }
    }
}
