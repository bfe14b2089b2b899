/*
 * tests StreamProxy serving a ClassConnection and StreamConnection calling it, over pairs of
 * anonymous pipes and then over TCP: calls round-trip, ending the caller's stream shuts the
 * serving side, Dispose stops the reader, streams facing the wrong way are refused, threads get
 * their own replies, and a listener serves clients until StopListening.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ClassProxitator.Tests
{
    public class StreamTests
    {
        /// <summary>
        /// a calling side and a serving side joined by two anonymous pipes
        /// </summary>
        private class PipePair
        {
            /// <summary>
            /// each server stream writes and the client stream made from its handle reads:
            /// CallerWrite feeds ServerRead and ServerWrite feeds CallerRead.
            /// </summary>
            public readonly AnonymousPipeServerStream CallerWrite = new AnonymousPipeServerStream(PipeDirection.Out);
            public readonly AnonymousPipeServerStream ServerWrite = new AnonymousPipeServerStream(PipeDirection.Out);
            public readonly AnonymousPipeClientStream ServerRead, CallerRead;

            public PipePair()
            {
                ServerRead = new AnonymousPipeClientStream(PipeDirection.In, CallerWrite.ClientSafePipeHandle);
                CallerRead = new AnonymousPipeClientStream(PipeDirection.In, ServerWrite.ClientSafePipeHandle);
            }
        }

        /// <summary>
        /// polls up to 100 times, 50 ms apart, then tests once more and returns that result, so it
        /// gives up after about five seconds.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public async Task CallsCrossAPairOfStreamsAndTheEndOfTheCallersStreamClosesTheServingSide()
        {
            var pipes = new PipePair();
            new StreamProxy(pipes.ServerRead, pipes.ServerWrite, new ClassConnection(new Calc())).RunReaderThread();
            var calc = ProxyCreator.GetProxy<ICalc>(new StreamConnection(pipes.CallerRead, pipes.CallerWrite));

            Assert.Equal(5, calc.Add(2, 3));
            calc.Store(4);
            Assert.Equal(4, calc.Stored());

            // closing the caller's writing end gives the serving side end of stream; the test
            // expects it then to close ServerWrite, so CallerRead returns -1, and the five-second
            // delay makes a hang fail instead of block.
            pipes.CallerWrite.Dispose();
            var end = Task.Run(() => pipes.CallerRead.ReadByte());
            Assert.Same(end, await Task.WhenAny(end, Task.Delay(5000)));
            Assert.Equal(-1, await end);
        }

        [Fact]
        public void DisposeStopsTheReaderAndLeavesStreamsOpenWhenAsked()
        {
            var pipes = new PipePair();
            var proxy = new StreamProxy(pipes.ServerRead, pipes.ServerWrite, new ClassConnection(new Calc()));
            proxy.RunReaderThread();

            Assert.Throws<InvalidOperationException>(() => proxy.RunReaderThread());
            Assert.Equal(3, new StreamConnection(pipes.CallerRead, pipes.CallerWrite).CallMethod("Add", 1, 2));

            proxy.LeaveStreamsOpen = true;
            proxy.Dispose();
            // with the reader stopped, nothing takes byte 7 from ServerRead before the test does,
            // and both pipes still carry bytes because LeaveStreamsOpen kept them open.
            pipes.CallerWrite.WriteByte(7);
            Assert.Equal(7, pipes.ServerRead.ReadByte());
            pipes.ServerWrite.WriteByte(8);
            Assert.Equal(8, pipes.CallerRead.ReadByte());
        }

        [Fact]
        public void StreamsThatCantReadOrWriteAreRefused()
        {
            var pipes = new PipePair();
            var connection = new ClassConnection(new Calc());

            // a write-only stream goes where the reading stream belongs; the next line puts a
            // read-only one where the writing stream belongs.
            Assert.Throws<ArgumentException>(() => new StreamProxy(pipes.CallerWrite, pipes.ServerWrite, connection));
            Assert.Throws<ArgumentException>(() => new StreamProxy(pipes.ServerRead, pipes.CallerRead, connection));
            Assert.Throws<ArgumentException>(() => new StreamConnection(pipes.CallerWrite));
        }

        [Fact]
        public void ThreadsSharingOneConnectionEachGetTheirOwnResult()
        {
            foreach (var share in new Func<IConnection, IConnection>[] { c => new LockingConnection(c), c => c }) //a StreamConnection is shared alone too
            {
                var pipes = new PipePair();
                new StreamProxy(pipes.ServerRead, pipes.ServerWrite, new ClassConnection(new Calc())).RunReaderThread();
                var connection = share(new StreamConnection(pipes.CallerRead, pipes.CallerWrite));

                // four tasks make 25 calls each and every expected sum is distinct, such as 207
                // for t = 2 and i = 7, so a reply handed to the wrong thread fails the check.
                var results = Enumerable.Range(0, 4).Select(t => Task.Run(() =>
                    Enumerable.Range(0, 25).All(i => (int)connection.CallMethod("Add", t * 100, i) == t * 100 + i))).ToArray();

                Assert.All(results, r => Assert.True(r.Result));
            }
        }

        [Fact]
        public void ATcpServerServesItsClientsUntilItStopsListening()
        {
            // port 0 lets the system pick a free port, which is read and released for ListenAt to
            // take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var calc = new Calc();

            var proxies = StreamProxy.ListenAt(port, () => new ClassConnection(calc));
            try
            {
                Assert.Throws<Exception>(() => StreamProxy.ListenAt(port, () => new ClassConnection(calc)));

                // each call opens its own connection, but both reach the one calc captured by the
                // factory, so the 9 stored by the first is read by the second.
                ProxyCreator.GetProxy<ICalc>(StreamConnection.ConnectTo("localhost", port)).Store(9);
                Assert.Equal(9, ProxyCreator.GetProxy<ICalc>(StreamConnection.ConnectTo("localhost", port)).Stored());
                // proxies counts the accepted clients and is polled because it may lag behind the
                // calls.
                Assert.True(WaitFor(() => proxies.Count == 2));

                //a reply or an argument that is not a string or value type is refused, and a call that fails ends its connection
                Assert.Throws<SerializationException>(() => StreamConnection.ConnectTo("localhost", port).CallMethod("GetType"));
                Assert.ThrowsAny<Exception>(() => StreamConnection.ConnectTo("localhost", port).CallMethod("Equals", new Version(1, 2)));
                Assert.ThrowsAny<Exception>(() => StreamConnection.ConnectTo("localhost", port).CallMethod("Nope"));
            }
            finally
            {
                StreamProxy.StopListening(port);
            }
            // once listening stops, a new connection fails with a SocketException.
            Assert.Throws<SocketException>(() => StreamConnection.ConnectTo("localhost", port));
        }
    }
}
