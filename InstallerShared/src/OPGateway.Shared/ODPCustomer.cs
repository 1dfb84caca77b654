/*
 * A serializable data contract carrying a single customer's numeric Id.
 */
using System.Runtime.Serialization;

namespace Galbemex.Services.OPGateway.Shared
{
    [DataContract]
    public class ODPCustomer
    {
        [DataMember]
        public long Id { get; set; }
    }
}
