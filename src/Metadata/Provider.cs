/*
 * The abstract connection to a metadata server that OMSProvider extends: its host, port, user and
 * application name, whether it is connected, and a Connect call.
 */
using System;

namespace GARRETRA.EC.Directory.Metadata
{
    /// <summary>
    /// A connection to a metadata server.
    /// </summary>
    public abstract class Provider
    {
        public enum eAuthType
        {
            UserPassword,
            Integrated
        }

        public abstract string ApplicationName { get; }
        public abstract string HostName { get; }
        public abstract string Port { get; }
        public abstract string UserName { get; }
        public abstract bool IsConnected { get; }
        public abstract void Connect();
    }
}
