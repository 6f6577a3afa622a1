/*
 * Checks that EmailManager.Send delivers a mail over SMTP to the host and port named in a tenant
 * settings file. The test writes that file into a fresh temporary folder and points the shared
 * AppManager settings and file service at it. ReceiveOneMail, running on a background task, plays
 * the server side and returns the recorded dialogue. The test then checks that dialogue for the
 * second address, the subject and the body. The AppManager assignments are static, so they stay in
 * place for any later code in the same process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Core;

namespace Zenlatro.Interchange.Tests
{
    public class EmailTests
    {
        [Fact]
        public async Task MailGoesToTheTenantsSmtpServerWithCopiesForTheOtherAddresses()
        {
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint when
            // the settings file is written.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The receiver starts before Send, because AcceptTcpClient blocks until the mail
            // client connects.
            var received = Task.Run(() => ReceiveOneMail(listener));
            // A new GUID folder per run keeps this settings file apart from any other run's.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "mailtest.json"), "{\"SmtpHost\":\"127.0.0.1\",\"SmtpPort\":" + ((IPEndPoint)listener.LocalEndpoint).Port + "}");
            AppManager.AppSettingsConfigSection = new Settings { ["zenlatro:TempUploadPath"] = dir, ["zenlatro:TenantFileName"] = "mailtest" };
            AppManager.FileService = new DiskFiles();

            // The first argument holds two comma-separated addresses.
            Assert.True(new EmailManager().Send("to@example.test,cc@example.test", "app@example.test", "Weekly news", "<p>Hi</p>", ""));

            // This completes only after the client sends QUIT or closes the connection, so the log
            // holds the whole dialogue.
            var mail = await received;
            // A RCPT TO for the second address shows that it got its own envelope recipient as
            // well as the first.
            Assert.Contains("RCPT TO:<cc@example.test>", mail);
            Assert.Contains("Subject: Weekly news", mail);
            Assert.Contains("<p>Hi</p>", mail);
        }

        // Loopback SMTP sink: answers every command, records the dialogue up to QUIT.
        private static string ReceiveOneMail(TcpListener listener)
        {
            // Only one connection is accepted and the listener is stopped afterwards, so a second
            // mail would find no server.
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                var log = new StringBuilder();
                // An SMTP client waits for a 220 greeting before it sends its first command.
                writer.WriteLine("220 sink");
                var inData = false;
                // ReadLine returns null once the client closes its side, which also ends the loop.
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    log.AppendLine(line);
                    if (inData) { if (line == ".") { inData = false; writer.WriteLine("250 queued"); } continue; }
                    if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase)) { inData = true; writer.WriteLine("354 go on"); }
                    else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase)) { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 ok");
                }
                listener.Stop();
                return log.ToString();
            }
        }

        /// <summary>
        /// A missing key gives null from Get instead of throwing. The indexer initialiser in the
        /// test comes from Dictionary.
        /// </summary>
        private class Settings : Dictionary<string, string>, IAppSettingsConfigSection
        {
            public string Get(string key) => TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// Only Exists, ReadAllText and WriteAllText touch the disk. Every other member throws
        /// NotSupportedException, so a Send that needed one would fail the test.
        /// </summary>
        private class DiskFiles : IFileService
        {
            public bool Exists(string path) => File.Exists(path);
            public string ReadAllText(string path) => File.ReadAllText(path);
            /// <summary>
            /// The parameters come in (contents, path) order, which is the reverse of
            /// File.WriteAllText.
            /// </summary>
            public void WriteAllText(string contents, string path) => File.WriteAllText(path, contents);
            public void Upload(string sourceFileName, string destFileName) => throw new NotSupportedException();
            public void Copy(string sourceFileName, string destFileName, bool overwrite) => throw new NotSupportedException();
            public void MoveFolderData(string sourceFolder, string destFolder) => throw new NotSupportedException();
            public void Move(string sourceFileName, string destFileName) => throw new NotSupportedException();
            public void Delete(string path) => throw new NotSupportedException();
            public void UploadStream(Stream stream, string path) => throw new NotSupportedException();
            public Stream DownloadStream(string path) => throw new NotSupportedException();
            public byte[] DownloadByteArray(string path) => throw new NotSupportedException();
            public long Length(string path) => throw new NotSupportedException();
            public string LastModified(string path) => throw new NotSupportedException();
        }
    }
}
