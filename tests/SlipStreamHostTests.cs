/*
 * Starts SlipStreamHost.exe under mono as a separate process and waits for its stop prompt. It
 * then reaches the process's SlipStreamServer through a remoting proxy from
 * Plugins.GetServerReference, sends Enter, and checks that the process exits within 30 seconds and
 * that the proxy fails afterward.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using FenteLix;
using Iridium;
using Xunit;

[Collection("Service")]
public class SlipStreamHostTests
{
    public SlipStreamHostTests(ServiceFixture service)
    {
    }

    [Fact]
    public void AnotherProcessReachesTheExamplesServerUntilItStops()
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SlipStreamHost.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using (Process example = Process.Start(info))
        {
            string output = string.Empty, line;
            // Waits for the prompt line before asking for the proxy; a null line ends the loop if
            // the process closes its output first.
            while ((line = example.StandardOutput.ReadLine()) != null && !line.Contains("press Enter to stop"))
                output += line + "\n";

            var server = (SlipStreamServer)Plugins.GetInstance().GetServerReference(typeof(SlipStreamServer), "SSPC_ViewRegistedMobile_CMD");
            Assert.True(RemotingServices.IsTransparentProxy(server));
            // The proxy's ToString is expected to give the server type's full name.
            Assert.Equal(typeof(SlipStreamServer).FullName, server.ToString());

            example.StandardInput.WriteLine();
            output += example.StandardOutput.ReadToEnd();
            Assert.True(example.WaitForExit(30000));
            // The example's output is expected to include the unregister failure.
            Assert.Contains("SlipStream: Unable to UnregisterChannel in RemotingSSPlugin", output);
            // Once the process has exited, a call through the proxy must throw.
            Assert.ThrowsAny<Exception>(() => server.ToString());
        }
    }
}
