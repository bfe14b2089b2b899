/*
 * tests ProxyCreator: a proxy over a ClassConnection passes each interface call, void ones
 * included, to the wrapped Calc, whose state lasts between calls; a proxy type is made once per
 * interface and refused for a class; and the generated assembly can be saved and loaded back.
 * ICalc and Calc are the targets of the other test files too.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// written by Store and read by Stored and TryStored, so Store(7) followed by Stored()
        /// returning 7 shows both calls reached the same instance.
        /// </summary>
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

        /// <summary>
        /// an overload, and methods that a call by name can't carry
        /// </summary>
        public double Add(double a, double b)
        {
            return a + b;
        }

        public T Same<T>(T value)
        {
            return value;
        }

        public bool TryStored(out int value)
        {
            value = _stored;
            return true;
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

            // Other.ICalc and Other.Calc are used only here, so the four tasks, released together
            // by the barrier, race to make the first proxy type of that interface and the first
            // map of that class.
            var barrier = new Barrier(4); //several threads make the first proxy of an interface and the first map of a type at once
            var sums = Enumerable.Range(0, 4).Select(i => Task.Run(() =>
            {
                barrier.SignalAndWait();
                // task i computes i + 1, and Select keeps task order, so the results read 1, 2, 3,
                // 4.
                return ProxyCreator.GetProxy<Other.ICalc>(new ClassConnection(new Other.Calc())).Add(i, 1);
            })).ToArray();
            Assert.Equal(new[] { 1, 2, 3, 4 }, sums.Select(sum => sum.Result));
        }

        [Fact]
        public void GetProxyTypeMakesOneTypePerInterfaceAndRefusesAClass()
        {
            var type = ProxyCreator.GetProxyType<ICalc>();

            // the generic and the Type overloads give the very same Type object.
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

            // loading from the file's bytes gives a separate assembly, so the type found comes
            // from what Save wrote.
            var saved = Assembly.Load(File.ReadAllBytes(fileName));
            Assert.NotNull(saved.GetType("ClassProxitator.DynamicProxies.ProxyOf_ICalc"));
        }
    }
}

namespace ClassProxitator.Tests.Other
{
    /// <summary>
    /// named like <see cref="Tests.ICalc"/>, whose methods it inherits; no other test uses these two types
    /// </summary>
    public interface ICalc : Tests.ICalc
    {
    }

    public class Calc : Tests.Calc
    {
    }
}
