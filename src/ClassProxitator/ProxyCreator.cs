using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Linq;

namespace ClassProxitator
{
    public static class ProxyCreator
    {
        public const string AsmName = "ClassProxitator.DynamicProxies";
        private static readonly ConcurrentDictionary<Type, Type> Proxies = new ConcurrentDictionary<Type, Type>();

        private static readonly ModuleBuilder _mb;
        private static readonly AssemblyBuilder _ab;
        private static readonly object _builderLocker = new object();

        static ProxyCreator()
        {
            _ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(AsmName), AssemblyBuilderAccess.RunAndSave);
            _mb = _ab.DefineDynamicModule(AsmName, AsmName + ".dll");
        }

        public static Type GetProxyType<TFrom>()
        {
            return GetProxyType(typeof(TFrom));
        }

        [MethodImpl(MethodImplOptions.Synchronized)] //one thread at a time makes a proxy type, so each interface gets one
        public static Type GetProxyType(Type from)
        {
            if (!from.IsInterface)
                throw new ArgumentException("from has to be interface", "from");

            Type proxyType;
            if (Proxies.TryGetValue(from, out proxyType))
                return proxyType;
            
            TypeBuilder tb;
            lock (_builderLocker)
            {
                var name = "ClassProxitator.DynamicProxies.ProxyOf_" + from.Name;
                tb = _mb.DefineType(_mb.GetType(name) == null ? name : name + "_" + Proxies.Count, TypeAttributes.Public); //another interface may have that short name
            }
            tb.AddInterfaceImplementation(from);
            tb.AddInterfaceImplementation(typeof(IProxyClass));

            var connectionField = tb.DefineField("_connection", typeof(IConnection), FieldAttributes.Private);

            //connection propertygetter
            var prop = tb.DefineProperty("Connection", PropertyAttributes.None, typeof(IConnection), null);

            var getter = tb.DefineMethod("get_Connection",
                MethodAttributes.Public
                | MethodAttributes.Virtual | MethodAttributes.HideBySig
                | MethodAttributes.SpecialName,
                typeof(IConnection), Type.EmptyTypes);


            var gIl = getter.GetILGenerator();

            gIl.Emit(OpCodes.Ldarg_0);
            gIl.Emit(OpCodes.Ldfld, connectionField);
            gIl.Emit(OpCodes.Ret);

            prop.SetGetMethod(getter);

            //connection propertysetter
            var setter = tb.DefineMethod("set_Connection",
                MethodAttributes.Public
                | MethodAttributes.Virtual | MethodAttributes.HideBySig
                | MethodAttributes.SpecialName,
                null, new[] {typeof(IConnection)});


            gIl = setter.GetILGenerator();

            gIl.Emit(OpCodes.Ldarg_0);
            gIl.Emit(OpCodes.Ldarg_1);
            gIl.Emit(OpCodes.Stfld, connectionField);
            gIl.Emit(OpCodes.Ret);

            prop.SetSetMethod(setter);



            var callMethod = typeof(IConnection).GetMethod("CallMethod");
            foreach (var method in from.GetMethods().Concat(from.GetInterfaces().SelectMany(i => i.GetMethods()))) //with the methods of the interfaces it inherits
            {
                var pms = method.GetParameters();

                var m = tb.DefineMethod(method.Name, //interface implementation
                    MethodAttributes.Public
                   | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                   method.ReturnType,
                   pms.Select(p => p.ParameterType).ToArray());

                var il = m.GetILGenerator();

                il.Emit(OpCodes.Ldarg_0); // load 'this'
                il.Emit(OpCodes.Ldfld, connectionField); // load 'this'._connection

                il.Emit(OpCodes.Ldstr, method.Name); // load method name

                var arrVar = il.DeclareLocal(typeof(object[]));

                il.Emit(OpCodes.Ldc_I4, pms.Length);
                il.Emit(OpCodes.Newarr, typeof(object)); // create new object[pms.Length]
                il.Emit(OpCodes.Stloc, arrVar); //store object[] to arrVar


                il.Emit(OpCodes.Ldloc, arrVar);//load arrVar
                for (var i = 0; i < pms.Length; i++)
                {
                    il.Emit(OpCodes.Ldc_I4, i); //parameter object index

                    il.Emit(OpCodes.Ldarg, (short)(i + 1)); //parameter i argument value
                    il.Emit(OpCodes.Box, pms[i].ParameterType); // box argument value for store in object[]

                    il.Emit(OpCodes.Stelem, typeof(object)); // store boxed value in previous loaded object[] at [i]

                    il.Emit(OpCodes.Ldloc, arrVar); // load object[] for store in next elemnt
                }

                il.Emit(OpCodes.Callvirt, callMethod);

                if (method.ReturnType != null && method.ReturnType != typeof(void))
                {
                    il.Emit(OpCodes.Unbox_Any, method.ReturnType);
                    il.Emit(OpCodes.Ret);
                }
                else
                {
                    il.Emit(OpCodes.Pop);
                    il.Emit(OpCodes.Ret);

                }
            }

            var t = tb.CreateType();
            Proxies.TryAdd(from, t);
            return t;
        }

        public static T GetProxy<T>(IConnection conn)
        {
            var proxyType = GetProxyType<T>();

            var proxy = Activator.CreateInstance(proxyType);
            (proxy as IProxyClass).Connection = conn;

            return (T)proxy;
        }

        public static void Save(string path)
        {
            _ab.Save(path);
        }
    }
}
