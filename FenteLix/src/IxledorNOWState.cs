/*
 * Enumerations shared by the service and the code that talks to it, each marked as a data contract
 * so WCF carries members by name. SaveFile's XmlSerializer also writes these values by member name
 * into the settings file, so a renamed member makes files holding the old name fail to load.
 */
using System.ServiceModel;
using System.Runtime.Serialization;
using log4net;

namespace FenteLix
{
    [DataContract]
    public enum IxledorAPMode
    {
        [EnumMember]
        AP,

        [EnumMember]
        ADHOC,

        [EnumMember]
        OFF
    }

    [DataContract]
    public enum IxledorAPEncrypt
    {
        [EnumMember]
        WPA2,

        [EnumMember]
        WEP,

        [EnumMember]
        NONE
    }

    [DataContract]
    public enum IxledorNOWClientState
    {
        /// <summary>
        /// Clients.SetClientList counts only entries in this state.
        /// </summary>
        [EnumMember]
        Connected,

        [EnumMember]
        Disconnected,

        [EnumMember]
        Removed
    };

    // Whether to deliver a bad user result for a bad dns question or the real result
    [DataContract]
    public enum NxDomainState
    {
        [EnumMember]
        OFF,

        [EnumMember]
        ON
    };

    [DataContract]
    public enum InterfaceState {
        [EnumMember]
        ERROR,

        [EnumMember]
        HARDDISABLED,

        [EnumMember]
        SOFTDISABLED,

        [EnumMember]
        ENABLED
    }

    [DataContract]
    public enum PowerManagementState
    {
        [EnumMember]
        NONE,

        [EnumMember]
        RUNNING
    }

    [DataContract]
    public enum IxledorPausePolicy
    {
        /// <summary>
        /// Default for ConnectionPausing and for files in the old format, which hold no pause
        /// policy.
        /// </summary>
        [EnumMember]
        NEVER,

        [EnumMember]
        ONNOINTERNET
    }

    [DataContract]
    public enum IxledorNOWStatus
    {
        [EnumMember]
        Disabled,

        [EnumMember]
        Enabled,

        [EnumMember]
        Starting,

        [EnumMember]
        Stopping,

        [EnumMember]
        Restarting,

        [EnumMember]
        Paused
    }
}
