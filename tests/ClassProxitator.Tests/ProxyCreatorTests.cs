using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ClassProxitator.Tests
{
    public interface ICalc
    {
        int Add(int a, int b);
        string Greet(string name);
        void Store(int value);
        int Stored();
    }

    public class Calc : ICalc
    {
        private int _stored;

        public int Add(int a, int b)
        {
            return a + b;
        }

        public string Greet(string name)
        {
            return "Hello " + name;
        }

        public void Store(int value)
        {
            _stored = value;
        }

        public int Stored()
        {
            return _stored;
        }
    }

    public class ProxyCreatorTests
    {
        [Fact]
        public void AProxyOverAClassConnectionRunsTheObjectsMethods()
        {
            var proxy = ProxyCreator.GetProxy<ICalc>(new ClassConnection(new Calc()));

            Assert.Equal(5, proxy.Add(2, 3));
            Assert.Equal("Hello Ann", proxy.Greet("Ann"));
            proxy.Store(7);
            Assert.Equal(7, proxy.Stored());
        }

        [Fact]
        public void GetProxyTypeMakesOneTypePerInterfaceAndRefusesAClass()
        {
            var type = ProxyCreator.GetProxyType<ICalc>();

            Assert.Same(type, ProxyCreator.GetProxyType(typeof(ICalc)));
            Assert.True(typeof(ICalc).IsAssignableFrom(type));
            Assert.True(typeof(IProxyClass).IsAssignableFrom(type));
            Assert.Throws<ArgumentException>(() => ProxyCreator.GetProxyType(typeof(Calc)));
        }

        [Fact]
        public void SaveWritesTheGeneratedAssembly()
        {
            var fileName = ProxyCreator.AsmName + ".dll";
            ProxyCreator.GetProxyType<ICalc>();

            ProxyCreator.Save(fileName);

            var saved = Assembly.Load(File.ReadAllBytes(fileName));
            Assert.NotNull(saved.GetType("ClassProxitator.DynamicProxies.ProxyOf_ICalc"));
        }
    }
}
