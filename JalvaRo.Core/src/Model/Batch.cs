/*
 * Envelope for a bulk send: the actions go under "messages", alongside the write key, a fresh GUID
 * message id, the send time and a veltefenId. The request handler fills in the last two just
 * before serializing. Without a null-handling attribute, null fields are written out as null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalvaRo.Model
{
    class Batch
    {
        [JsonProperty(PropertyName = "apiKey")]
        internal string WriteKey { get; set; }

        /// <summary>
        /// a unique identifier for this particular batch
        /// </summary>
        [JsonProperty(PropertyName = "messageId")]
        internal string MessageId { get; private set; }

        [JsonProperty(PropertyName = "sentAt")]
        internal long SentAt { get; set; }

        [JsonProperty(PropertyName = "messages")]
        internal List<BaseAction> batch { get; set; }

        [JsonProperty(PropertyName = "veltefenId")]
        internal string veltefenID { get; set; }

        /// <summary>
        /// Each Batch, including every smaller batch the handler builds, gets its own new message
        /// id.
        /// </summary>
        internal Batch()
        {
            MessageId = Guid.NewGuid().ToString();
        }

        internal Batch(string writeKey, List<BaseAction> batch) : this()
        {
            WriteKey = writeKey;
            this.batch = batch;
        }
    }
}
