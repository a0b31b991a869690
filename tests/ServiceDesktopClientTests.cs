/*
 * Runs the helper under mono with a request written to its standard input and checks only its exit
 * code. Bad length or type gives 2, no listening service gives 5, and a key file that is a
 * symbolic link or oversized gives 3. All tests share one key file path beside the helper, so
 * parallel runs are disabled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServiceDesktopClientTests
{
    private static readonly DirectoryInfo Build = new DirectoryInfo(AppContext.BaseDirectory).Parent;
    private static readonly string HelperDir = Output("src");
    // Mono's session id is 0.
    private static readonly string KeyPath = Path.Combine(HelperDir, "desktop-key-0.xml");

    private static string Output(string project)
    {
        // Climbs three levels above Build and reuses its name, so Build at root/tests/bin/Debug
        // makes Output("src") root/src/bin/Debug/net48.
        return Path.Combine(Build.Parent.Parent.Parent.FullName, project, "bin", Build.Name, "net48");
    }

    private static byte[] Request(int length, byte type)
    {
        // Zero-filled, with only the first byte set; length 0 yields an empty request.
        byte[] request = new byte[length];
        if (length > 0)
        {
            request[0] = type;
        }
        return request;
    }

    private static int Run(byte[] request)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", new[] { Path.Combine(HelperDir, "ServiceDesktopClient.exe") }) { RedirectStandardInput = true };
        using (Process helper = Process.Start(start))
        {
            try
            {
                // The helper may exit before reading all input, which breaks the pipe, so that
                // IOException is ignored.
                helper.StandardInput.BaseStream.Write(request, 0, request.Length);
                helper.StandardInput.Close();
            }
            catch (IOException)
            {
            }
            helper.WaitForExit();
            return helper.ExitCode;
        }
    }

    /// <summary>
    /// 16006 is one byte more than the largest length accepted below.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(1, 3)]
    [InlineData(16006, 1)]
    public void BadRequestEndsIn2(int length, byte type)
    {
        Assert.Equal(2, Run(Request(length, type)));
    }

    [Fact]
    public void LargestRequestWithNoServiceEndsIn5()
    {
        Assert.Equal(5, Run(Request(16005, 1)));
    }

    [Fact]
    public void UntrustedKeyFileEndsIn3()
    {
        // Deleting first lets the wait loop detect the key the service writes.
        File.Delete(KeyPath);
        using (Process service = Process.Start("mono", new[] { Path.Combine(Output("stubs/DesktopService"), "DesktopService.exe"), HelperDir }))
        {
            try
            {
                // Polls at most 100 times at 100 ms, about ten seconds.
                for (int i = 0; i < 100 && !File.Exists(KeyPath); i++)
                {
                    Thread.Sleep(100);
                }
                // The link points at the real key, so only its being a link differs.
                File.Move(KeyPath, KeyPath + ".real", true);
                File.CreateSymbolicLink(KeyPath, KeyPath + ".real");
                Assert.Equal(3, Run(Request(1, 1)));
                File.Delete(KeyPath);
                // A regular file of 4097 bytes.
                File.WriteAllText(KeyPath, new string(' ', 4097));
                Assert.Equal(3, Run(Request(1, 1)));
            }
            finally
            {
                // The service loops forever, so it must be killed.
                service.Kill();
            }
        }
    }
}
