using System;
using System.Runtime.Serialization;

namespace ClassProxitator
{
    /// <summary>
    /// lets a <see cref="System.Runtime.Serialization.Formatters.Binary.BinaryFormatter"/> read only what a call carries:
    /// a <see cref="Box"/>, strings, value types and arrays of them; any other type is refused
    /// </summary>
    class BoxBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // true makes a name that can't be resolved throw instead of yielding null.
            var type = Type.GetType(typeName + ", " + assemblyName, true);

            var element = type;
            // arrays are judged by their innermost element, so int[][] passes and object[] does
            // not.
            while (element.HasElementType)
                element = element.GetElementType();

            if (element != typeof(Box) && element != typeof(string) && !element.IsValueType)
                throw new SerializationException("a call can't carry " + type);
            return type;
        }
    }
}
