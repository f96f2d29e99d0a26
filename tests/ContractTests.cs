/*
 * Checks that a queue definition passes through DataContractSerializer in both directions, between
 * the module's MSMQMessageQueue and the same-named type reached through the Contract alias.
 * Convert writes with the serializer for the value's own type and reads with the target type's
 * serializer. The read only succeeds if both types agree on data contract name, namespace and
 * member names.
 */
extern alias Contract;

using System.IO;
using System.Runtime.Serialization;
using Xunit;

namespace Decisions.Messaging.MSMQ.Tests
{
    /// <summary>The module's queue definition and the contract assembly's data contract read each other.</summary>
    public class ContractTests
    {
        private static object Convert(object value, System.Type to)
        {
            MemoryStream stream = new MemoryStream();
            new DataContractSerializer(value.GetType()).WriteObject(stream, value);
            // Without rewinding, ReadObject would start at the end of the written data.
            stream.Position = 0;
            return new DataContractSerializer(to).ReadObject(stream);
        }

        [Fact]
        public void QueueDefinitionReadsBackAsTheContractAndTheOtherWay()
        {
            MSMQMessageQueue module = new MSMQMessageQueue("orders") { IsTransactional = true, CreateIfMissing = true };

            var contract = (Contract::Decisions.Messaging.MSMQ.MSMQMessageQueue)Convert(module, typeof(Contract::Decisions.Messaging.MSMQ.MSMQMessageQueue));
            Assert.Equal(("orders", true, true), (contract.queuePath, contract.IsTransactional, contract.CreateIfMissing));

            // CreateIfMissing is left unchanged on purpose. The expected true on the way back
            // shows that an untouched field survives next to the changed ones.
            contract.queuePath = "invoices";
            contract.IsTransactional = false;
            var back = (MSMQMessageQueue)Convert(contract, typeof(MSMQMessageQueue));
            Assert.Equal(("invoices", false, true), (back.queuePath, back.IsTransactional, back.CreateIfMissing));
        }
    }
}
