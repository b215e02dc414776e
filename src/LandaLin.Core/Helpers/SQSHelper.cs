using System.Collections.Generic;
using Stubs.SQS;

namespace LandaLin.Core.Helpers
{
    public class systemHelpers
    {
        public enum SystemMessagePriority
        {
            SYS_MSG_HIGH,
        }
    }

    /// <summary>
    /// Sends messages to a queue (SQS); no keys means the server's own.
    /// </summary>
    public class SQSHelper
    {
        private readonly MessageQueue queue;

        public SQSHelper(string queueName, string accessKey, string secretKey)
        {
            queue = new MessageQueue(queueName);
        }

        /// <summary>
        /// Queues the message with its priority as an attribute, to be delivered after the delay.
        /// </summary>
        public void SendMessage(string body, systemHelpers.SystemMessagePriority priority, double delaySeconds)
        {
            queue.SendMessage(body, new Dictionary<string, string> { { "priority", priority.ToString() } }, (int)delaySeconds);
        }
    }
}
