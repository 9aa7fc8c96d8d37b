/*
 * Checks ServerInfoConverter: a "Version" property is parsed into ServerVersion, a missing one
 * leaves it null, and a bad version or a non-object throws.
 */
using System;
using Newtonsoft.Json;
using Xunit;

namespace Ixvevo.Bridge.Client.Tests
{
    public class ServerInfoConverterTests
    {
        private static ServerInfo Read(string json) => JsonConvert.DeserializeObject<ServerInfo>(json, new ServerInfoConverter());

        [Fact]
        public void ReadJson_ParsesTheVersionOrLeavesItNull()
        {
            Assert.Equal(new Version(2, 5, 1), Read("{\"Version\":\"2.5.1\"}").ServerVersion);
            Assert.Null(Read("{\"Other\":\"x\"}").ServerVersion);
        }

        [Fact]
        public void ReadJson_ThrowsOnABadVersionOrANonObject()
        {
            // A one-part version string throws ArgumentException, since Version parsing needs at
            // least a major and a minor part.
            Assert.Throws<ArgumentException>(() => Read("{\"Version\":\"1\"}"));
            // A JSON array is rejected with a plain Exception carrying the NotSupportedException
            // text. Assert.Throws<Exception> matches only that exact type.
            Exception ex = Assert.Throws<Exception>(() => Read("[\"1.0\"]"));
            Assert.Equal(ServerInfoConverter.NotSupportedException, ex.Message);
        }
    }
}
