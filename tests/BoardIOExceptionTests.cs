/*
 * Checks that BoardIOException is caught as an IOException and that its message and inner
 * exception survive a BinaryFormatter round trip.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using renvavel.utility.customExceptions;
using Xunit;

namespace renvavel.utility.Tests
{
    public class BoardIOExceptionTests
    {
        [Fact]
        public void IsCaughtAsIOExceptionAndSurvivesSerialization()
        {
            BoardIOException original = new BoardIOException("board failed", new TimeoutException("no answer"));
            try
            {
                throw original;
            }
            catch (IOException caught)
            {
                // Catching by the base type proves BoardIOException derives from IOException.
                Assert.Same(original, caught);
            }

            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, original);
            // The stream is rewound so that deserializing reads from the start.
            stream.Position = 0;
            BoardIOException copy = (BoardIOException)formatter.Deserialize(stream);

            Assert.Equal("board failed", copy.Message);
            Assert.IsType<TimeoutException>(copy.InnerException);
            Assert.Equal("no answer", copy.InnerException.Message);
        }
    }
}
