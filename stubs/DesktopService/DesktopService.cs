// Stand-in for the desktop service, a host program outside this project: it publishes a key beside
// the helper, proves it holds the private half over the pipe and sends each request back as the reply.
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;

internal static class DesktopService
{
    public static void Main(string[] args)
    {
        int session = Process.GetCurrentProcess().SessionId;
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
        {
            rsa.PersistKeyInCsp = false;
            File.WriteAllText(Path.Combine(args[0], "desktop-key-" + session + ".xml"), rsa.ToXmlString(false));
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream("RalnetorDesktop-v1-" + session, PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    try
                    {
                        BinaryReader reader = new BinaryReader(pipe);
                        BinaryWriter writer = new BinaryWriter(pipe);
                        byte[] signature = rsa.SignData(reader.ReadBytes(32), "SHA256");
                        writer.Write(signature.Length);
                        writer.Write(signature);
                        byte[] request = new byte[16005];
                        writer.Write(request, 0, pipe.Read(request, 0, request.Length));
                        writer.Flush();
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }
}
