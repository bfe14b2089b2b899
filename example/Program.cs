/*
 * serves a Calculator over TCP and calls it back through a proxy in the same process: Main listens
 * on the port, connects to localhost, wraps that connection in a LockingConnection, builds an
 * ICalculator proxy over it and stops listening in the finally block whether or not the calls
 * succeed.
 */
using System;

namespace ClassProxitator.Example
{
    /// <summary>
    /// the interface whose calls the example serves over TCP
    /// </summary>
    public interface ICalculator
    {
        int Add(int a, int b);
        int Calls();
    }

    public class Calculator : ICalculator
    {
        private int _calls;

        public int Add(int a, int b)
        {
            _calls++;
            return a + b;
        }

        public int Calls()
        {
            return _calls;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port, a, b;
            // a wrong argument count or any argument that isn't an integer prints the usage and
            // exits with 1.
            if (args.Length != 3 || !int.TryParse(args[0], out port) || !int.TryParse(args[1], out a) || !int.TryParse(args[2], out b))
            {
                Console.WriteLine("usage: mono ClassProxitator.Example.exe PORT A B   (serves a calculator on PORT and adds A and B through it)");
                return 1;
            }

            var calculator = new Calculator();
            // the factory captures the one calculator, so every client shares its _calls; with
            // arguments 5000 2 3 the output is Add(2, 3) = 5 and then Calls() = 1.
            StreamProxy.ListenAt(port, () => new ClassConnection(calculator));
            try
            {
                var connection = new LockingConnection(StreamConnection.ConnectTo("localhost", port));
                var proxy = ProxyCreator.GetProxy<ICalculator>(connection);

                Console.WriteLine("Add({0}, {1}) = {2}", a, b, proxy.Add(a, b));
                Console.WriteLine("Calls() = {0}", proxy.Calls());
            }
            finally
            {
                StreamProxy.StopListening(port);
            }
            return 0;
        }
    }
}
