/*
 * Opens COM9 at 9600 baud with default settings, then starts a background thread that prints each
 * ReadCommand(1) result and any read error in an endless loop. The main thread sends the info
 * command and blocks on a key press; exiting then ends the background reader.
 */
using System;
using System.Threading;

namespace NetSerialWrapper
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                ComConnection com = new ComConnection.Builder("COM9", 9600).Build();
                com.Connect();
                new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    while (true)
                    {
                        try
                        {
                            Console.Write(com.ReadCommand(1));
                        }
                        catch (ComConnectionException e)
                        {
                            Console.WriteLine(e.Message);                            
                        }
                    }
                }).Start();
                com.ExecuteCommand("info\r\n");

            }
            catch (ComConnectionException e)
            {
                Console.WriteLine(e.Message);
            }
            Console.ReadKey();
        }
    }
}
