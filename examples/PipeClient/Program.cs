// Plays the host's part: connects to the NetServiceProc pipe named on the command line
// and writes each line of standard input to it.
using System;
using System.IO;
using System.IO.Pipes;

namespace PipeClient
{
    internal class Program
    {
        static void Main(string[] args)
        {
            using (var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut))
            {
                pipe.Connect();
                using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        writer.WriteLine(line);
                    }
                }
            }
        }
    }
}
