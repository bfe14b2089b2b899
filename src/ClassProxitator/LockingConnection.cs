namespace ClassProxitator
{
    public class LockingConnection : IConnection,IProxyClass
    {
        object _locker = new object();

        public IConnection Connection { get; set; }

        public LockingConnection(IConnection delegateTo)
        {
            Connection = delegateTo;
        }

        public object CallMethod(string name, params object[] parameters)
        {
            lock (_locker)
            {
                return Connection.CallMethod(name, parameters);
            }
        }
    }
}
