using System;
using System.Collections.Generic;
using Xunit;

// the type maps of ClassConnection and ProxyCreator are made on first use, which is not safe for two threads at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClassProxitator.Tests
{
    public class ClassConnectionTests
    {
        public class Mapped
        {
            public int Value()
            {
                return 1;
            }
        }

        [Fact]
        public void CallMethodRunsTheMethodOfThatName()
        {
            var connection = new ClassConnection(new Calc());

            Assert.Equal(5, connection.CallMethod("Add", 2, 3));
        }

        [Fact]
        public void AMapPutIntoDefaultMappingsFirstIsTheOneUsed()
        {
            ClassConnection.DefaultMappings[typeof(Mapped)] = new Dictionary<string, Func<object, object[], object>>
            {
                { "Value", (instance, parameters) => 42 }
            };

            Assert.Equal(42, new ClassConnection(new Mapped()).CallMethod("Value"));
        }
    }
}
