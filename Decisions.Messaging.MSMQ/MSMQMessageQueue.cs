/*
 * Holds one MSMQ queue's settings: its path, whether it is transactional, and whether it should be
 * created when absent. MSMQSettings keeps an array of these, and MSMQMessageQueueImpl reads the
 * path and the transactional flag each time it opens the queue.
 */
using System.Runtime.Serialization;
using DecisionsFramework.Design.ConfigurationStorage.Attributes;
using DecisionsFramework.Design.Properties;

namespace Decisions.Messaging.MSMQ
{
    [DataContract]
    [Writable]
    public class MSMQMessageQueue :  System.ComponentModel.INotifyPropertyChanged
    {

        [WritableValue]
        private bool setQueueCreds = false;

        [WritableValue]
        private bool isTransactional= false;

        [WritableValue]
        private bool createIfMissing = false;

        /// <summary>
        /// The path goes straight to System.Messaging.MessageQueue, and GetFullQueueName returns it
        /// unchanged, so it is also the name the queue is registered under.
        /// </summary>
        [DataMember]
        [PropertyClassification(1, "Queue Path", new string[] { "Settings" })]
        [WritableValue]
        public string queuePath { get; set; }

        /// <summary>
        /// MSMQMessageQueueImpl reads this on every send and receive to decide whether to use a
        /// MessageQueueTransaction, and TryToCreateQueue passes it when it creates a queue.
        /// </summary>
        [DataMember]
        [PropertyClassification(2, "Check if Queue is Transactional", new string[] { "Settings" })]
        public bool IsTransactional
        {
            get { return this.isTransactional; }
            set {
                this.isTransactional = value;
            }
        }

        
        /// <summary>
        /// Read only by MSMQSettings.SyncQueues, which then creates the queue if it does not exist.
        /// </summary>
        [DataMember]
        [PropertyClassification(3, "Automatically Create Queue", new string[] { "Settings" })]
        public bool CreateIfMissing
        {
            get { return this.createIfMissing; }
            set
            {
                this.createIfMissing = value;
            }
        }

        public MSMQMessageQueue()
        {

        }

        public MSMQMessageQueue(string queuePath)
        {
            this.queuePath = queuePath;
        }

        /// <summary>
        /// The Impl constructor passes this to its base as the queue name, which SyncQueues later
        /// looks up by queuePath.
        /// </summary>
        internal string GetFullQueueName()
        {
            return queuePath;
        }

        public override string ToString()
        {
            return GetFullQueueName();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        

    }
}
