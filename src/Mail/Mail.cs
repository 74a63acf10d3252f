/*
 * Sends email over SMTP using settings read from a key=value settings file. Each send method
 * creates a fresh Mail, calls LesInnSettinger to fill that instance's fields, then builds an
 * SmtpClient and MailMessage from them. Send, TestMail and MailFeil all end in SendTo, while
 * SendToWithAttachment repeats the same steps and adds a file. Send failures are caught and
 * returned as false, optionally logged through GeneralHelpers; settings errors show a message box
 * and call Application.Exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace Tools
{
    public class Mail
    {
        #region Mail-fil

        /// <summary>
        /// Used only in the text of the settings error messages; the file actually read is located
        /// by Helpers.FindSettingsFileName.
        /// </summary>
        private static string MailFile = "Mail.ini";
        private static string MailFileServerName = "Mail_" + Environment.MachineName + ".ini";
        private static string MailFilePath = Directory.GetCurrentDirectory() + @"\";
        public string TilAdresse;
        public string FraAdresse;
        public string VisningsAdresse;
        public string SMTPServer;
        public string Bruker;
        public string Passord;
        public int Port = 25; //Default Port er 25

        /// <summary>
        /// Fills this instance's fields from the "Mail" settings file. Blank lines and lines
        /// without "=" are skipped, unknown keys are ignored, and a key that appears twice keeps
        /// its last value.
        /// </summary>
        private void LesInnSettinger()
        {
            List<string> SettingsFile = Helpers.Fil_LesFra(Helpers.FindSettingsFileName("Mail", Environment.CurrentDirectory), LogEvents);

            #region GetSettings
            String Variabel, Verdi;
            foreach (var item in SettingsFile)
            {
                if (item != "" && item.Contains("="))
                {
                    // The key is matched case-insensitively and the value is split only at the
                    // first "=", so " port = 587" gives PORT and "587", and "Passord=a=b" gives
                    // the value "a=b".
                    Variabel = item.Substring(0, item.IndexOf("=")).Trim().ToUpper();
                    Verdi = item.Substring(item.IndexOf("=") + 1, item.Length - item.IndexOf("=") - 1).Trim();
                    switch (Variabel.ToUpper())
                    {
                        case "TILADRESSE":
                            TilAdresse = Verdi;
                            break;
                        case "FRAADRESSE":
                            FraAdresse = Verdi;
                            break;
                        case "VISNINGSADRESSE":
                            VisningsAdresse = Verdi;
                            break;
                        case "SMTPSERVER":
                            SMTPServer = Verdi;
                            break;
                        case "BRUKER":
                            Bruker = Verdi;
                            break;
                        case "PASSORD":
                            Passord = Verdi;
                            break;
                        case "PORT":
                            // A non-numeric port shows a message and calls Application.Exit;
                            // otherwise it replaces the default of 25.
                            if (Helpers.isNumeric(Verdi))
                            {
                                Port = Convert.ToInt32(Verdi);
                            } else
                            {
                                MessageBox.Show("Feil med Port i "+MailFile);
                                Application.Exit();
                            }
                            break;


                        default:
                            break;
                    }
                }
            }
            // All four of these must be non-empty, while Bruker and Passord may be left blank.
            if (string.IsNullOrEmpty(SMTPServer) | string.IsNullOrEmpty(TilAdresse) | string.IsNullOrEmpty(FraAdresse) | string.IsNullOrEmpty(VisningsAdresse))
            {
                MessageBox.Show("Feil i " + MailFile);
                Application.Exit();
            }
            #endregion
        }

        #endregion

        /// <summary>
        /// Field initializers run when the instance is constructed, so Helpers is ready before any
        /// method uses it, even though it is declared below them.
        /// </summary>
        GeneralHelpers Helpers = new GeneralHelpers();
        bool LogEvents = true;

        public bool Send(string Tittel, string Tekst, bool Logging)
        {
            // An empty To makes SendTo use the configured TilAdresse.
            return SendTo("",Tittel,Tekst,Logging);
        }


        /// <summary>
        /// Settings come from a new Mail instance on every call, so values set on this instance's
        /// public fields are not used. Returns true only when Send completes without an exception.
        /// </summary>
        public bool SendTo(string To, string Tittel, string Tekst, bool Logging)
        {
            Mail MailFunk = new Mail();
            MailFunk.LesInnSettinger();


            try
            {
                NetworkCredential loginInfo = new NetworkCredential();
                loginInfo.UserName = MailFunk.Bruker;
                loginInfo.Password = MailFunk.Passord;

                SmtpClient smtpClient = new SmtpClient(MailFunk.SMTPServer);
                smtpClient.Credentials = loginInfo;
                smtpClient.Port = MailFunk.Port;
                // The timeout is in milliseconds, so a server that does not answer within one
                // second ends in the catch block.
                smtpClient.Timeout = 1000; //1 sek.


                MailMessage message = new MailMessage();

                // A null or empty To falls back to TilAdresse from the settings file.
                if (To != "" && To != null)
                {
                    message.To.Add(To);
                }
                else
                {
                    message.To.Add(MailFunk.TilAdresse);
                }

                message.From = new MailAddress(MailFunk.FraAdresse, MailFunk.VisningsAdresse);
                
                message.Sender = message.From;
                // Carriage returns and line feeds are removed because a subject must be one header
                // line, so "A\r\nB" becomes "AB".
                message.Subject = Tittel.Replace("\r","").Replace("\n","");
                message.Body = Tekst;
                smtpClient.Send(message);
                if (smtpClient.Timeout == 0)
                {
                    message.Dispose();
                    return false;
                }

                message.Dispose();
                
                return true;
            }

            catch (Exception ex)
            {
                if (Logging)
                {
                    string Metode = MethodBase.GetCurrentMethod().Name;
                    // The log entry carries the method name "SendTo" plus the recipient and title.
                    Helpers.LogFeil(Metode, ex.Message +" ("+ To+" - "+ Tittel + ")");
                }
                return false;
            }
        }


        public bool SendToWithAttachment(string To, string Tittel, string Tekst, string AttatchmentPath, bool Logging)
        {
            Mail MailFunk = new Mail();
            MailFunk.LesInnSettinger();
            // The message is created outside the try block so the catch block can dispose it along
            // with any attachment already added.
            MailMessage message = new MailMessage();


            try
            {
                NetworkCredential loginInfo = new NetworkCredential();
                loginInfo.UserName = MailFunk.Bruker;
                loginInfo.Password = MailFunk.Passord;

                // No Timeout is set here, so the SmtpClient default applies instead of the
                // one-second limit used in SendTo.
                SmtpClient smtpClient = new SmtpClient(MailFunk.SMTPServer);
                smtpClient.Credentials = loginInfo;
                smtpClient.Port = MailFunk.Port;

                if (To != "" && To != null)
                {
                    message.To.Add(To);
                }
                else
                {
                    message.To.Add(MailFunk.TilAdresse);
                }

                message.From = new MailAddress(MailFunk.FraAdresse, MailFunk.VisningsAdresse);
                message.Subject = Tittel.Replace("\r","").Replace("\n","");
                message.Body = Tekst;
                // The file is opened from the given path; if it is missing or unreadable, the
                // exception goes to the catch block and the method returns false.
                message.Attachments.Add(new Attachment(AttatchmentPath));
                smtpClient.Send(message);
                if (smtpClient.Timeout == 0)
                {
                    message.Dispose();
                    return false;
                }

                message.Dispose();

                return true;
            }

            catch (Exception ex)
            {
                message.Dispose();
                if (Logging)
                {
                    // Errors from this method are logged under the name "Send", not its own name.
                    string Metode = "Send";
                    Helpers.LogFeil(Metode, ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Sends to the configured TilAdresse with the machine name in the subject and the current
        /// time as the body, then reports the result in a message box.
        /// </summary>
        public void TestMail()
        {
            if (Send("Testmail fra " + Environment.MachineName, DateTime.Now.ToString(), LogEvents))
            {
                MessageBox.Show("Success");
            }
            else
            {
                MessageBox.Show("Failure");
            }
        }

        #region MailFail
        /// <summary>
        /// Sends Ex as the body, with the time, machine name and Prosedyre in the subject. Logging
        /// is off, so if this message fails to send, nothing is logged.
        /// </summary>
        public void MailFeil(string Prosedyre, string Ex)
        {
            Mail MailFunk = new Mail();
            MailFunk.LesInnSettinger();
            MailFunk.Send(DateTime.Now + " " +Environment.MachineName + " Exception in "+Prosedyre, Ex, false);
        }

        #endregion
    }
}
