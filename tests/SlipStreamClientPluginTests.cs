/*
 * Checks SlipStreamClientPlugin against a host that records what it is asked. Initialize registers
 * SlipStreamServer under SSPC_ViewRegistedMobile_CMD through the host, and Dispose unregisters the
 * channel the host returned. A failure in either step is expected in the host's error log as a
 * single message, not as an exception. The class joins no test collection, so it needs none of
 * ServiceFixture's shared state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Iridium;
using Ixledor.Plugin;
using Xunit;

public class SlipStreamClientPluginTests
{
    class Host : IClientPluginHost
    {
        /// <summary>
        /// Each test chooses here what RegisterServer does: register a real channel, throw, or
        /// return a channel that was never registered.
        /// </summary>
        public Func<Type, string, IpcServerChannel> Register;
        public List<string> Errors = new List<string>();
        public Type ServerType;
        public string ServerName;

        public IpcServerChannel RegisterServer(Type serverType, string serverName)
        {
            ServerType = serverType;
            ServerName = serverName;
            return Register(serverType, serverName);
        }

        public void LogError(IPlugin plugin, object message, Exception exception)
        {
            // Only the plugin name and message are kept, so the tests can compare exact text.
            Errors.Add(plugin.Name + ": " + message);
        }
    }

    [Fact]
    public void InitializeRegistersTheServerAndDisposeUnregistersIt()
    {
        // A fresh GUID in the name keeps runs from sharing an IPC port name.
        string channelName = "SlipStreamTest" + Guid.NewGuid().ToString("N");
        var channel = new IpcServerChannel(channelName, channelName);
        var host = new Host { Register = (type, name) => { ChannelServices.RegisterChannel(channel, false); return channel; } };
        var plugin = new SlipStreamClientPlugin { Host = host };

        plugin.Initialize();
        Assert.Equal(typeof(SlipStreamServer), host.ServerType);
        Assert.Equal("SSPC_ViewRegistedMobile_CMD", host.ServerName);
        Assert.Contains(channel, ChannelServices.RegisteredChannels);

        plugin.Dispose();
        Assert.DoesNotContain(channel, ChannelServices.RegisteredChannels);
        Assert.Empty(host.Errors);
    }

    [Fact]
    public void FailuresToRegisterOrUnregisterGoToTheHostLog()
    {
        var host = new Host { Register = (type, name) => { throw new InvalidOperationException("no channel"); } };
        var plugin = new SlipStreamClientPlugin { Host = host };
        plugin.Initialize();
        plugin.Dispose();
        // One entry only, so Dispose adds nothing after a failed Initialize.
        Assert.Equal(new[] { "SlipStream: Unable to RegisterServer in RemotingSSPlugin" }, host.Errors);

        // A channel that was never registered cannot be unregistered.
        host = new Host { Register = (type, name) => new IpcServerChannel("SlipStreamTest" + Guid.NewGuid().ToString("N")) };
        plugin = new SlipStreamClientPlugin { Host = host };
        // Registration succeeds with a channel ChannelServices never saw, so Dispose fails to
        // unregister it and logs that.
        plugin.Initialize();
        plugin.Dispose();
        Assert.Equal(new[] { "SlipStream: Unable to UnregisterChannel in RemotingSSPlugin" }, host.Errors);
    }
}
