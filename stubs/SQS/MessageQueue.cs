// Stand-in for an Amazon SQS queue (no AWS here): each message sent is kept as a file,
// {Pilot queueDirectory}/{queue}/{time}_{id}.json, holding its attributes, delay and body.
using System;
using System.Collections.Generic;
using System.IO;
using LandaLin.Core.Utility;
using Newtonsoft.Json;

namespace Stubs.SQS
{
    public class MessageQueue
    {
        private readonly string directory;

        public MessageQueue(string queueName)
        {
            directory = Path.Combine(Pilot.Access["queueDirectory"], queueName);
        }

        /// <summary>
        /// Queues the message and gives its id.
        /// </summary>
        public string SendMessage(string body, IDictionary<string, string> attributes, int delaySeconds)
        {
            string id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + id + ".json"),
                JsonConvert.SerializeObject(new { id, attributes, delaySeconds, body }));
            return id;
        }
    }
}
