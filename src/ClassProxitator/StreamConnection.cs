using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace ClassProxitator
{
    /// <summary>
    /// Connection over <see cref="Stream"/> at Proxy side 
    /// </summary>
    public class StreamConnection : IConnection
    {
        public static StreamConnection ConnectTo(string hostName, int port)
        {
            var cl = new TcpClient();
            cl.NoDelay = true;
            cl.Connect(hostName, port);

            return new StreamConnection(cl.GetStream());
        }
       
        private Stream _readStream, _writeStream;
        BinaryFormatter _bf = new BinaryFormatter { Binder = new BoxBinder() };
        private object _callLocker = new object();
        
        public StreamConnection(Stream read, Stream write)
        {
            if (!read.CanRead)
                throw new ArgumentException("read Stream can't read");
            if (!write.CanWrite)
                throw new ArgumentException("write Stream can't write");
            _readStream = read;
            _writeStream = write;
        }
        public StreamConnection(Stream readWrite)
        {
            if (!readWrite.CanRead)
                throw new ArgumentException("Stream can't read");
            if (!readWrite.CanWrite)
                throw new ArgumentException("Stream can't write");
            _readStream = _writeStream = readWrite;
        }

        public object CallMethod(string name, params object[] parameters)
        {
            var nameBuffer = Encoding.UTF8.GetBytes(name + "\n");          
            lock (_callLocker)
            {
                _writeStream.Write(nameBuffer, 0, nameBuffer.Length); //write method name

                if (parameters.Length == 0)
                //don't send boxed object[0]->reduce traffic for methods without parameters
                    _writeStream.Write(new byte[]{0}, 0, 1);
                else
                {
                    _writeStream.Write(new byte[]{1}, 0, 1);

                    using (var serStream = new MemoryStream())
                    {
                        _bf.Serialize(serStream, new Box(parameters));//serialize can allocate unknown amount of memory 
                        serStream.Position = 0;
                        serStream.CopyTo(_writeStream);
                    }
                }

                //send to IO                                
                _writeStream.Flush();
            
                //next callback from other-side is result
                var box = _bf.Deserialize(_readStream);
                return (box as Box).Data;
            }
        }
    }
}
