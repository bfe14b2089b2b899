using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
namespace ClassProxitator
{    
    /// <summary>
    /// wraps a <see cref="Stream"/> 
    /// </summary>
    public class StreamProxy : IProxyClass, IDisposable
    {
        static readonly ConcurrentDictionary<int, TcpListener> Servers = new ConcurrentDictionary<int, TcpListener>();

        /// <summary>
        /// starts a TcpListening on <paramref name="port"/>.
        /// automatically starts all created connections 
        /// </summary>        
        /// <param name="port"></param>
        /// <param name="connectionCreator">a function that creates the <see cref="IConnection"/> that handles the method</param>
        /// <returns>a list of all created <see cref="StreamProxy"/>s</returns>        
        public static List<StreamProxy> ListenAt(int port, Func<IConnection> connectionCreator)
        {
            if (Servers.ContainsKey(port))
                throw new Exception("already listening on port " + port);
            
            var back = new List<StreamProxy>();
            var server = new TcpListener(IPAddress.Any, port);

            if (!Servers.TryAdd(port, server)) return back;
            server.Start();

            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var incomingClient = server.AcceptTcpClient();

                        var str = incomingClient.GetStream();                        

                        var proxy = new StreamProxy(str, connectionCreator());
                        proxy.RunReaderThread();
                        back.Add(proxy);
                    }
                }
                catch (SocketException)
                {
                    server.Stop();
                }
            })
            { IsBackground = true, Name = "TcpProxyServer:" + port }.Start();

            return back;
        }

        public static void StopListening(int port)
        {
            TcpListener curSrv;            
            if (Servers.TryRemove(port, out curSrv))
                curSrv.Stop();
        }

        private StreamReader _reader;
        private Stream _writeStream;
        BinaryFormatter _bf = new BinaryFormatter { Binder = new BoxBinder() };
        private object _locker = new object();
        private Thread _thread;
        
        /// <summary>
        /// IConnection that represents the Proxy
        /// </summary>        
        public IConnection Connection { get; set; }
        
        public bool LeaveStreamsOpen { get; set; } 
        
        /// <summary>
        ///  Don't forget to call <see cref="StreamProxy.RunReaderThread"/>  
        /// </summary>        
        public StreamProxy(Stream read, Stream write, IConnection connection)
        {
            if (!read.CanRead)
                throw new ArgumentException("read Stream can't read");
            if (!write.CanWrite)
                throw new ArgumentException("write Stream can't write");
            _reader = new StreamReader(read);
            _writeStream = write;
            Connection = connection;
        }
        public StreamProxy(Stream readWrite, IConnection connection)
        {
            if (!readWrite.CanRead)
                throw new ArgumentException("Stream can't read");
            if (!readWrite.CanWrite)
                throw new ArgumentException("Stream can't write");
            _reader = new StreamReader(_writeStream=readWrite);
            Connection = connection;
        }

        /// <summary>
        /// reads a method call from <see cref="Stream"/>, invokes it and 
        /// writes the returning value into the stream
        /// </summary>        
        public void ReadMethodCall()
        {
            lock (_locker)
            {
                var line = new MemoryStream();
                for (var b = ReadByte(); b != '\n'; b = ReadByte())
                    line.WriteByte((byte)b);
                var name = Encoding.UTF8.GetString(line.ToArray());

                var isBoxedArray = ReadByte();
                object[] pms;
                if (isBoxedArray == 0)
                {
                    pms = new object[0];
                } else
                {
                    var parameterObject = _bf.Deserialize(_reader.BaseStream);
                    pms = (parameterObject as Box).Data as object[];
                }

                var methodResult = Connection.CallMethod(name, pms);
                _bf.Serialize(_writeStream, new Box(methodResult));

                _writeStream.Flush();
            }
        }
        /// <summary>
        /// reads one byte from the <see cref="Stream"/> itself, so that nothing is read ahead
        /// </summary>
        private int ReadByte()
        {
            var b = _reader.BaseStream.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return b;
        }
        /// <summary>
        /// runs a background thread that reads <see cref="Stream"/> for instructions
        /// </summary>        
        public void RunReaderThread()
        {
            if (_thread != null)
                throw new InvalidOperationException("thread already running");

            _thread = new Thread(() => //thread for incomming messages                             
            {
                try
                {
                    while (true)//break only by exception
                    {
                        ReadMethodCall();
                    }
                }
                catch (Exception e) when (!(e is ThreadAbortException)) //the caller's stream ended, or a call failed: the caller is not left waiting for a result
                {
                    Dispose();
                }
            });

            _thread.IsBackground = true;

            _thread.Start();
        }
        
        public void Dispose()
        {
            var thread = _thread;
            _thread = null;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Abort();
            if (!LeaveStreamsOpen)
            {
                _reader.Dispose();
                _writeStream.Dispose();
            }
        }
    }
}
