namespace Decisions.Messaging.MSMQ {
    [System.Runtime.Serialization.DataContractAttribute(Name="MSMQMessageQueue", Namespace="http://schemas.datacontract.org/2004/07/Decisions.Messaging.MSMQ")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class MSMQMessageQueue {
        private bool CreateIfMissingField;
        private bool IsTransactionalField;
        private string queuePathField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool CreateIfMissing {
            get {
                return this.CreateIfMissingField;
            }
            set {
                this.CreateIfMissingField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsTransactional {
            get {
                return this.IsTransactionalField;
            }
            set {
                this.IsTransactionalField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string queuePath {
            get {
                return this.queuePathField;
            }
            set {
                this.queuePathField = value;
            }
        }
    }
}
