/*
 * Checks that a sync with mail enabled sends one message through a local SMTP server. The server
 * stores each message as a file in a mailbox folder. The test writes an ini file pointing at port
 * 2531 and a log with two punches for worker 12, modes 0 and 9. It then adds the worker and syncs
 * through helpers from AttLogFilesTests. Finally it decodes the stored message and checks the
 * subject, both table rows in the plain and HTML parts, and their order. The SMTP process is
 * killed in finally, so it stops even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static SlimAtt.Tests.AttLogFilesTests;

namespace SlimAtt.Tests
{
    public class MailTests
    {
        [Fact]
        public void SyncMailsTheRowsReadToTheSmtpServer()
        {
            string Ini = WriteFile("mail.ini", "[EMAIL_SETTINGS]", "SmtpServerName=127.0.0.1", "PortNumber=2531",
                "EMailAddress=att@localhost", "MailToSendTo=office@localhost");
            string Log = WriteFile("mail.txt", Zk(12, "2026-12-01 08:00:00", 0), Zk(12, "2026-12-01 09:00:00", 9));
            DateTime Entry = new DateTime(2026, 12, 1, 8, 0, 0), Other = new DateTime(2026, 12, 1, 9, 0, 0);
            string MailDir = Path.Combine(Dir, "mail");
            Process Smtp = Process.Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:2531 -c aiosmtpd.handlers.Mailbox " + MailDir);
            try
            {
                // Polls up to 50 times at 100 ms, about five seconds, for the server to accept
                // connections; if it never does, the loop just ends and the test goes on.
                for (int i = 0; i < 50 && !Connects(2531); i++) { System.Threading.Thread.Sleep(100); }
                AddWorker("Mail", 12);

                Sync("Mail", Log, Ini: Ini, Mail: true);
                // The empty log is synced before the mailbox is read, so Single below fails the
                // test unless this second sync sent no mail.
                Sync("Mail", WriteFile("nomail.txt"), Ini: Ini, Mail: true);

                // Quoted-printable text and headers, decoded as UTF-8.
                string Raw = Regex.Replace(File.ReadAllText(Directory.GetFiles(Path.Combine(MailDir, "new")).Single()), "=\r?\n", "");
                // Consecutive =XX groups are decoded together, because one UTF-8 character in the
                // Hebrew text spans several bytes.
                string Mail = Regex.Replace(Raw, "(=[0-9A-F]{2})+", M => Encoding.UTF8.GetString(
                    M.Value.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries).Select(H => Convert.ToByte(H, 16)).ToArray()));
                int HtmlAt = Mail.IndexOf("content-type: text/html", StringComparison.OrdinalIgnoreCase);
                string Row1 = "<tr><td>כניסה</td><td>" + Entry + "</td><td>12</td><td>Dana Avi Levi12</td></tr>";
                string Row2 = "<tr><td></td><td>" + Other + "</td><td>12</td><td>Dana Avi Levi12</td></tr>";

                Assert.Contains("Subject: =?utf-8?Q?Comp - נוכחות עובדים ביום : ", Mail);
                // Searching only before the HTML part checks that both rows also appear in the
                // plain body.
                Assert.Contains(Row1, Mail.Substring(0, HtmlAt));
                Assert.Contains(Row2, Mail.Substring(0, HtmlAt));
                string Html = Mail.Substring(HtmlAt);
                Assert.Contains("<html dir='rtl' lang='he'>", Html);
                Assert.Contains("<h3>סה'כ נוכחות : 1</h3>", Html);
                // Row 1 must follow the header cell and precede row 2, so the HTML table keeps the
                // punches in time order.
                Assert.True(Html.IndexOf(Row1) > Html.IndexOf("שם עובד") && Html.IndexOf(Row2) > Html.IndexOf(Row1));
            }
            finally
            {
                Smtp.Kill();
            }
        }

        static bool Connects(int Port)
        {
            try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; }
        }
    }
}
