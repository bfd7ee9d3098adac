/*
 * Checks that SmartBridge.Validate accepts a well-formed host name and rejects an empty one or one
 * with invalid characters.
 */
using evriren.Logic.Nodes;
using LogicModule.ObjectModel;
using Xunit;

namespace evriren.Tests
{
    public class HostnameTests
    {
        [Fact]
        public void ValidateAcceptsAHostNameAndRefusesAnEmptyOrMalformedOne()
        {
            var bridge = new SmartBridge(new NodeContext());
            bridge.HostNameInput.Value = "smartbridge.local";
            Assert.False(bridge.Validate("en").HasError);

            // Both the empty name and "bad host!", which has a space and a '!', must give the same
            // English message.
            foreach (var hostname in new[] { "", "bad host!" })
            {
                bridge.HostNameInput.Value = hostname;
                var result = bridge.Validate("en");
                Assert.True(result.HasError);
                Assert.Equal("Invalid hostname", result.Message);
            }
        }
    }
}
