/*
 * Data contract for the JSON reply to a push service registration; it has five string members,
 * each bound by its own property name because no DataMember name is given.
 */
namespace Obnevio.WebAccessMobile.Connection
{
    using System.Runtime.Serialization;

    [DataContract]
    public class PushServiceRegisterResponse
    {
        [DataMember]
        public string HubAddress { get; set; }

        [DataMember]
        public string HubName { get; set; }

        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string Application { get; set; }
    }
}
