/*
 * checks that a ClassConnection runs the wrapped object's method named in the call, and that a map
 * stored in DefaultMappings for a type before a connection is made is what that connection calls.
 */
using System;
using System.Collections.Generic;
using Xunit;

// a test writes ClassConnection.DefaultMappings, a plain Dictionary that the others read as they make connections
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
            // the lambda answers 42 where Mapped.Value returns 1, so the result shows which one
            // ran; the entry stays in the shared dictionary after the test.
            ClassConnection.DefaultMappings[typeof(Mapped)] = new Dictionary<string, Func<object, object[], object>>
            {
                { "Value", (instance, parameters) => 42 }
            };

            Assert.Equal(42, new ClassConnection(new Mapped()).CallMethod("Value"));
        }
    }
}
