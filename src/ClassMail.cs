using System;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;

namespace SlimInternet
{
    public class ClassMail
    {
        /// <summary>
        /// Sends Mess with its plain Body and HtmlMessage as a text/html alternative. CC and BCC are
        /// added when not empty, credentials only when UserName is given. Gives "OK", or the error.
        /// </summary>
        public string SendMail(MailMessage Mess, string SmtpServer, int Port, string From, string UserName, string UserPass,
            string To, string CC, string BCC, string Subject, string HtmlMessage, string[] AttachFiles, bool RequireSSL)
        {
            try
            {
                Mess.From = new MailAddress(From);
                Mess.To.Add(To);
                if (CC != "") { Mess.CC.Add(CC); }
                if (BCC != "") { Mess.Bcc.Add(BCC); }
                Mess.Subject = Subject;
                Mess.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(HtmlMessage, null, MediaTypeNames.Text.Html));

                if (AttachFiles != null)
                {
                    foreach (string AttachFile in AttachFiles)
                    {
                        Mess.Attachments.Add(new Attachment(AttachFile));
                    }
                }

                using (SmtpClient Smtp = new SmtpClient(SmtpServer, Port))
                {
                    if (UserName != "")
                    {
                        Smtp.Credentials = new NetworkCredential(UserName, UserPass);
                    }
                    Smtp.EnableSsl = RequireSSL;
                    Smtp.Send(Mess);
                }

                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
