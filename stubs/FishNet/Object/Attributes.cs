// Stand-in for FishNet (networking): RPC and SyncVar attributes; markers, the call runs in place as in host mode.
using System;
using FishNet.Managing.Logging;

namespace FishNet.Object
{
    /// <summary>
    /// Marks a method meant to run only on the server.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ServerAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a method meant to run only on a client.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ClientAttribute : Attribute
    {
        /// <summary>
        /// Logging when called where it may not run.
        /// </summary>
        public LoggingType Logging = LoggingType.Warning;
    }

    /// <summary>
    /// Marks a method a client calls on the server.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        /// <summary>
        /// Whether only the owner may call it.
        /// </summary>
        public bool RequireOwnership = true;
    }

    /// <summary>
    /// Marks a method the server calls on every observer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ObserversRpcAttribute : Attribute
    {
        /// <summary>
        /// Whether the owner is left out.
        /// </summary>
        public bool ExcludeOwner = false;
        /// <summary>
        /// Whether the last call is sent to late joiners.
        /// </summary>
        public bool BufferLast = false;
    }

    /// <summary>
    /// Marks a method the server calls on one client.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a field synchronised from server to clients; OnChange names a method
    /// (oldValue, newValue, asServer) called when it changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVarAttribute : Attribute
    {
        /// <summary>
        /// Name of the change callback.
        /// </summary>
        public string OnChange;
    }
}
