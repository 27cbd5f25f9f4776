/*
 * Sets up .NET Remoting over IPC for a node: a server channel on a named port, where objects are
 * published and withdrawn by URI, and a single client channel for outgoing calls. Both channels
 * are kept in static fields shared by every caller. RegisterChannel is meant to come before
 * RegisterObject, and StopServer acts on whichever server channel was last registered
 * successfully. On Windows the server channel accepts only authenticated users, and both channels
 * are registered with security on; on Mono both are registered with security off. Registration
 * failures are logged rather than thrown, though the server path still rethrows fatal exceptions.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using log4net;
using Velvarel.Core;

namespace Velvarel.Node
{
    public class IpcHelper
    {
        private static IpcChannel ipcChannel;
        private static IpcChannel ipcClientChannel;
        private static readonly ILog Log = LogManager.GetLogger(typeof(IpcHelper));

        public static void RegisterChannel(string portName)
        {
            // A second call does not stop the earlier channel; it only warns. On success the field
            // is overwritten, so StopServer later reaches only the newest channel.
            if (ipcChannel != null)
            {
                Log.WarnFormat("IPC channel is already set. Old={0}, New={1}", ipcChannel.ChannelName, portName);
            }

            bool registerWellKnownChannel = false;
            Hashtable properties = new Hashtable();
            properties["portName"] = portName;
            // Passed as false so the channel does not demand exclusive use of the port name.
            properties["exclusiveAddressUse"] = false;

            if (!MonoUtil.IsRunningOnMono)
            {
                // The authenticated-users SID is translated to its account name because the
                // authorizedGroup property takes a group name. This translation needs Windows,
                // which is why it sits behind the Mono check.
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                NTAccount account = sid.Translate(typeof(NTAccount)) as NTAccount;
                properties["authorizedGroup"] = account.Value;
                registerWellKnownChannel = true;
            }

            try
            {
                // converts serialized byte streams that are received on a channel into objects 
                BinaryServerFormatterSinkProvider formatterProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Low };
                // TypeFilterLevel.Low limits which types incoming messages may be deserialized
                // into. The null client sink provider leaves the client side with its default
                // formatter.
                IpcChannel channel = new IpcChannel(properties, null, formatterProvider);
                ChannelServices.RegisterChannel(channel, registerWellKnownChannel);
                // Assigned only after registration succeeds, so a failed attempt keeps any earlier
                // channel, or leaves the field null.
                ipcChannel = channel;
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                // Non-fatal failures are swallowed, so the caller's only signal is this log entry
                // and an unchanged ipcChannel.
                Log.WarnFormat("Failed to start the IPC channel. {0}", ex);
            }
        }

        public static void RegisterObject(MarshalByRefObject obj, string uri)
        {
            RemotingServices.Marshal(obj, uri);
        }

        public static void UnregisterObject(MarshalByRefObject obj)
        {
            RemotingServices.Disconnect(obj);
        }

        public static void StopServer()
        {
            if (ipcChannel != null)
            {
                // The channel is looked up by name rather than taken from the field, so nothing is
                // unregistered once it is no longer registered. The field is never cleared, so
                // later calls find no channel and do nothing.
                IChannel channel = ChannelServices.GetChannel(ipcChannel.ChannelName);
                if (channel != null)
                {
                    ChannelServices.UnregisterChannel(channel);
                }
            }
        }

        public static void RegisterClientChannel()
        {
            // Only one client channel per process: once the field is set, later calls return
            // without change. After a failure the field stays null, so the next call tries again.
            if (ipcClientChannel == null)
            {
                try
                {
                    // The parameterless constructor creates a client-only channel with no port
                    // name.
                    IpcChannel channel = new IpcChannel();

                    // Linux doesn't support SecurityIdentifier/NTAccount; this call would fail with MissingMethodException.
                    bool registerWellKnownChannel = !MonoUtil.IsRunningOnMono;

                    ChannelServices.RegisterChannel(channel, registerWellKnownChannel);
                    ipcClientChannel = channel;
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Failed to register the client IPC channel. {0}", e);
                }
            }
        }
    }
}
