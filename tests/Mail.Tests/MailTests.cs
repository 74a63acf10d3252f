/*
 * Tests that drive Mail against a real local aiosmtpd and read the mails it stores. SmtpServer is
 * a class fixture created once for all MailTests. Each test's constructor makes the fixture folder
 * the working directory and writes Mail.ini with the server's port, so settings, Feillogg.txt and
 * attachments resolve there. Parallel runs are disabled because tests change the process-wide
 * current directory and share one mailbox. Bokser captures message boxes by running code on an STA
 * thread and closing the boxes from a timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tools.Tests
{
    // A real aiosmtpd on a port of its own, writing each mail it gets under Mappe/box/new/.
    public class SmtpServer : IDisposable
    {
        /// <summary>
        /// A fresh temp folder per fixture keeps mails from other runs out of Mottatt's Single
        /// lookup.
        /// </summary>
        public string Mappe = Path.Combine(Path.GetTempPath(), "MailTests" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor, so the port is known when the server
        /// starts.
        /// </summary>
        public int Port = LedigPort();
        private Process Server;

        public SmtpServer()
        {
            Directory.CreateDirectory(Mappe);
            // The Mailbox handler stores each message as a file under Mappe/box, which Mottatt
            // reads from box/new.
            Server = Process.Start(new ProcessStartInfo("aiosmtpd", "-n -l localhost:" + Port + " -c aiosmtpd.handlers.Mailbox " + Path.Combine(Mappe, "box")) { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, so about ten seconds. If the server never
            // answers, the constructor still returns, and tests then fail when sending.
            for (int i = 0; i < 100 && !Svarer(Port); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free loopback port. Its number is read and the
        /// port released. FailedSend_IsLoggedOnlyWhenLogging also uses this to get a port with
        /// nothing listening.
        /// </summary>
        public static int LedigPort()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }

        /// <summary>
        /// A connection that succeeds means the server listens. A refused one throws
        /// SocketException and yields false.
        /// </summary>
        private static bool Svarer(int Port)
        {
            try
            {
                new TcpClient("127.0.0.1", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            Server.Kill();
        }
    }

    public class MailTests : IClassFixture<SmtpServer>
    {
        private SmtpServer Smtp;
        /// <summary>
        /// Deleted in each constructor, so only MachineIni_WinsOverMailIni sees a per-machine file.
        /// </summary>
        private string MaskinIni;

        public MailTests(SmtpServer Smtp)
        {
            this.Smtp = Smtp;
            // xUnit builds a new MailTests for every test, so this reset runs before each one.
            Directory.SetCurrentDirectory(Smtp.Mappe);
            MaskinIni = Path.Combine(Smtp.Mappe, "Mail_" + Environment.MachineName + ".ini");
            // File.Delete does not throw on missing files, so leftovers from an earlier test are
            // cleared whether present or not.
            File.Delete(MaskinIni);
            File.Delete("Feillogg.txt");
            SkrivIni("Mail.ini", "Port=" + Smtp.Port);
        }

        private void SkrivIni(string Fil, string Ekstra)
        {
            // Ekstra lines come after the defaults. The tests rely on them taking effect, as with
            // "SMTPServer=" or a second TilAdresse.
            File.WriteAllText(Fil, "SMTPServer=localhost\nTilAdresse=til@x.no\nFraAdresse=fra@x.no\nVisningsAdresse=Test\n" + Ekstra + "\n");
        }

        // The one mail received whose text holds Kjennetegn.
        private string Mottatt(string Kjennetegn)
        {
            // Single throws on zero or several matches, so each test uses its own subject marker.
            return Directory.GetFiles(Path.Combine(Smtp.Mappe, "box", "new")).Select(File.ReadAllText).Single(Tekst => Tekst.Contains(Kjennetegn));
        }

        // Runs Jobb on a thread of its own and closes each message box it shows; returns their texts.
        private static List<string> Bokser(Action Jobb)
        {
            List<string> Tekster = new List<string>();
            // A shown message box blocks Jobb. The WinForms timer on the same thread still ticks
            // inside the box's modal loop and closes it.
            Thread Traad = new Thread(() =>
            {
                System.Windows.Forms.Timer Lukker = new System.Windows.Forms.Timer { Interval = 100 };
                Lukker.Tick += (s, e) =>
                {
                    foreach (Form Boks in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // The box text is read by reflection from the private msgbox_text field of
                        // the runtime's message box form.
                        Tekster.Add((string)Boks.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Boks));
                        Boks.Close();
                    }
                };
                Lukker.Start();
                Jobb();
                // When Jobb shows no box, Tekster stays empty.
                Lukker.Dispose();
            });
            // WinForms needs a single-threaded apartment.
            Traad.SetApartmentState(ApartmentState.STA);
            Traad.Start();
            Traad.Join();
            return Tekster;
        }

        #region Jobs

        [Fact]
        public void Send_ReachesTilAdresse()
        {
            // The CR LF in the title is expected to be dropped, giving "Send-tittel". That is why
            // the lookup uses only "Send-".
            Assert.True(new Mail().Send("Send-\r\ntittel", "Tekst", true));
            string Melding = Mottatt("Send-");
            Assert.Contains("To: til@x.no", Melding);
            Assert.Contains("Subject: Send-tittel", Melding);
        }

        [Fact]
        public void SendTo_ReachesBothAddresses()
        {
            Assert.True(new Mail().SendTo("a@x.no, b@x.no", "SendTo-tittel", "Tekst", true));
            string Melding = Mottatt("SendTo-tittel");
            // X-RcptTo holds the envelope recipients the server recorded, so both addresses
            // reached it.
            Assert.Contains("X-RcptTo: a@x.no, b@x.no", Melding);
            Assert.Contains("From: \"Test\" <fra@x.no>", Melding);
        }

        [Fact]
        public void SendToWithAttachment_CarriesTheFile()
        {
            File.WriteAllText("vedlegg.txt", "innhold");
            Assert.True(new Mail().SendToWithAttachment("c@x.no", "Vedlegg-\r\ntittel", "Tekst", "vedlegg.txt", true));
            string Melding = Mottatt("Vedlegg-");
            Assert.Contains("Subject: Vedlegg-tittel", Melding);
            Assert.Contains("filename=vedlegg.txt", Melding);
            // The attachment body appears base64-encoded.
            Assert.Contains(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("innhold")), Melding);
        }

        [Fact]
        public void TestMail_DeliversAndShowsSuccess()
        {
            // Exactly one box, "Success", is expected, and a mail naming this machine must arrive.
            Assert.Equal(new[] { "Success" }, Bokser(() => new Mail().TestMail()));
            Mottatt("Testmail fra " + Environment.MachineName);
        }

        [Fact]
        public void MailFeil_DeliversTheException()
        {
            // No return value is checked. Delivery is proven by finding the mail.
            new Mail().MailFeil("Prosedyre1", "Feiltekst");
            Assert.Contains("Feiltekst", Mottatt("Exception in Prosedyre1"));
        }

        #endregion

        #region Settings and errors

        [Fact]
        public void MachineIni_WinsOverMailIni()
        {
            SkrivIni(MaskinIni, "Port=" + Smtp.Port + "\nTilAdresse=maskin@x.no");
            Assert.True(new Mail().Send("Maskin-tittel", "Tekst", true));
            Assert.Contains("To: maskin@x.no", Mottatt("Maskin-tittel"));
        }

        /// <summary>
        /// The three cases are a non-numeric port, an empty SMTPServer, and no Mail.ini at all.
        /// Each expects a single box and a failed send.
        /// </summary>
        [Theory]
        [InlineData("Mail.ini", "Port=abc", "Feil med Port i Mail.ini")]
        [InlineData("Mail.ini", "Port=PORT\nSMTPServer=", "Feil i Mail.ini")]
        [InlineData("Annen.ini", "Port=PORT", "Feil i Mail.ini")]
        public void BadSettings_ShowBoxAndSendFails(string Fil, string Innhold, string Boks)
        {
            // Removes the constructor's Mail.ini so the case alone decides the settings.
            File.Delete("Mail.ini");
            SkrivIni(Fil, Innhold.Replace("PORT", Smtp.Port.ToString()));
            // Starting at true proves that Send ran and returned false.
            bool Sendt = true;
            Assert.Equal(new[] { Boks }, Bokser(() => Sendt = new Mail().Send("Feil-tittel", "Tekst", false)));
            Assert.False(Sendt);
        }

        [Fact]
        public void FailedSend_IsLoggedOnlyWhenLogging()
        {
            // Nothing listens on this fresh port, so both sends fail.
            SkrivIni("Mail.ini", "Port=" + SmtpServer.LedigPort());
            Assert.False(new Mail().SendTo("d@x.no", "Stille", "Tekst", false));
            Assert.False(File.Exists("Feillogg.txt"));
            Assert.False(new Mail().SendTo("d@x.no", "Logget", "Tekst", true));
            string Logg = File.ReadAllText("Feillogg.txt");
            Assert.Contains("SendTo: ", Logg);
            // The logged line names the method, then the recipient and title in parentheses.
            Assert.Contains("(d@x.no - Logget)", Logg);
        }

        [Fact]
        public void MissingAttachment_ReturnsFalse()
        {
            // A missing attachment makes the send return false and is logged under "Send: ".
            Assert.False(new Mail().SendToWithAttachment("c@x.no", "Mangler", "Tekst", "finnes-ikke.txt", true));
            Assert.Contains("Send: ", File.ReadAllText("Feillogg.txt"));
        }

        #endregion
    }
}
