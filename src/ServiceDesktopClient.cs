/*
 * Relays one request from standard input to a per-session named pipe server and copies the
 * server's reply to standard output, returning an exit code for each outcome. Main buffers the
 * whole request before connecting, then TrustedServer runs a challenge-response on the same pipe
 * before any request bytes are sent. Exit codes: 0 relayed, 2 empty, oversized or unknown request,
 * 3 server check failed, 4 reply too large, 5 any exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

internal static class ServiceDesktopClient
{
    /// <summary>
    /// Windows generic access bits, tested against the integer value of each rule's rights.
    /// </summary>
    private const int GenericAll = 0x10000000;
    private const int GenericWrite = 0x40000000;

    private static bool TrustedServer(NamedPipeClientStream pipe)
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar;
        string helperDir = Path.GetDirectoryName(typeof(ServiceDesktopClient).Assembly.Location);
        // The key file is read from the helper's own folder, so a helper outside Program Files is
        // refused.
        if (!helperDir.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase)) { return false; }
        // Server key is per session, next to this helper: desktop-key-<session>.xml (SYSTEM-owned, protected ACL).
        string keyPath = Path.Combine(helperDir, "desktop-key-" + Process.GetCurrentProcess().SessionId + ".xml");
        // A missing key file makes Length throw, which Main turns into exit code 5.
        if (new FileInfo(keyPath).Length > 4096) { return false; }
        // These checks reject a key file that is over 4096 bytes, a reparse point, not owned by
        // LocalSystem (S-1-5-18), or open to writes by anyone but LocalSystem and Administrators
        // (S-1-5-32-544).
        if ((File.GetAttributes(keyPath) & FileAttributes.ReparsePoint) != 0) { return false; }
        FileSecurity security = File.GetAccessControl(keyPath);
        if (security.GetOwner(typeof(SecurityIdentifier)).Value != "S-1-5-18") { return false; }
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            string sid = rule.IdentityReference.Value;
            if (rule.AccessControlType == AccessControlType.Allow && sid != "S-1-5-18" && sid != "S-1-5-32-544" &&
                ((rule.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0 ||
                 ((int)rule.FileSystemRights & (GenericWrite | GenericAll)) != 0))
            {
                return false;
            }
        }
        // A fresh 32-byte challenge, which the server must return signed with RSA over SHA-256.
        byte[] challenge = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(challenge); }
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            // Stops the imported key from being saved in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(File.ReadAllText(keyPath));
            pipe.Write(challenge, 0, challenge.Length);
            pipe.Flush();
            // leaveOpen is true so disposing the reader leaves the pipe usable for the request.
            using (BinaryReader reader = new BinaryReader(pipe, System.Text.Encoding.UTF8, true))
            {
                int signatureLength = reader.ReadInt32();
                // 256 bytes is the size of a 2048-bit RSA signature; ReadBytes can return fewer at
                // end of stream, hence the length check.
                if (signatureLength != 256) { return false; }
                byte[] signature = reader.ReadBytes(signatureLength);
                return signature.Length == signatureLength && rsa.VerifyData(challenge, "SHA256", signature);
            }
        }
    }

    public static int Main()
    {
        try
        {
            using (MemoryStream requestStream = new MemoryStream())
            {
                Stream input = Console.OpenStandardInput();
                byte[] buffer = new byte[4096];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The request is capped at 16005 bytes, and a larger one exits with 2 before
                    // any connection.
                    if (requestStream.Length + read > 16005) { return 2; }
                    requestStream.Write(buffer, 0, read);
                }
                byte[] request = requestStream.ToArray();
                // The first byte is the request type; only 1 and 2 are accepted.
                if (request.Length == 0 || (request[0] != 1 && request[0] != 2)) { return 2; }
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "RalnetorDesktop-v1-" + Process.GetCurrentProcess().SessionId, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification))
                {
                    // Waits at most 1000 ms for the server; a timeout exception ends as exit code
                    // 5.
                    pipe.Connect(1000);
                    if (!TrustedServer(pipe)) { return 3; }
                    pipe.Write(request, 0, request.Length);
                    pipe.Flush();
                    Stream output = Console.OpenStandardOutput();
                    int relayed = 0;
                    // Relays until the server closes the pipe; once the total passes 2097168 bytes
                    // it exits with 4, leaving chunks already written on standard output.
                    while ((read = pipe.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        relayed += read;
                        if (relayed > 2097168) { return 4; }
                        output.Write(buffer, 0, read);
                    }
                }
                return 0;
            }
        }
        catch { return 5; }
    }
}
