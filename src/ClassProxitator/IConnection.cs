namespace ClassProxitator
{
	/// <summary>
	/// Contains instance of class whose methods will be called by proxy
	/// </summary>
	public interface IConnection
    {
		/// Calls method with name "name" with pameters through 
		/// Connection protocol supported by classes implementing this Interface
		object CallMethod(string name,params object[] parameters);
	}
}
