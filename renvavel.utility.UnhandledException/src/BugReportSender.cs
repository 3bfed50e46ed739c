/*
 * Emails a packed bug report as a single attachment named bugReport.zip over SMTP with SSL on port
 * 587. It returns success as a boolean instead of throwing. The sender address is built from the
 * current user, machine and domain names, and the host comes from BUGREPORT_SMTP_HOST when that
 * variable is set. Any exception while building or sending the mail yields false, and the mail is
 * disposed in every case.
 */
using System;
using System.Net.Mail;
using System.Net;
using System.Reflection;

namespace renvavel.utility.UnhandledException
{
    static class BugReportSender
    {
        public static bool Send(string pathToBugReport)
        {
            MailMessage mail = null;

            try
            {
                mail = new MailMessage();

                mail.From = new MailAddress(
                        Environment.UserName + "@" +
                        Environment.MachineName + '.' +
                        Environment.UserDomainName + ".com"
                    );

                mail.To.Add(new MailAddress("bugintake@reports.example"));

                // If the entry assembly's name cannot be read, the subject falls back to a generic
                // title instead of failing the whole send.
                try
                {
                    mail.Subject = Assembly.GetEntryAssembly().GetName().Name + " Bug Report";
                }
                catch (Exception)
                {
                    mail.Subject = "Bug report";
                }
                mail.Body = "Bug report sent at "
                        + DateTime.Now.ToShortDateString() + ", "
                        + DateTime.Now.ToShortTimeString() + "\n"
                        + Environment.UserName + "@" 
                        + Environment.MachineName + '.' 
                        + Environment.UserDomainName + "\n";

                mail.IsBodyHtml = false;

                mail.Attachments.Add(new Attachment(pathToBugReport));
                // Renaming the attachment gives the recipient bugReport.zip whatever the temp file
                // on disk is called.
                mail.Attachments[0].Name = "bugReport.zip";

                using (SmtpClient client = new SmtpClient()
                {
                    Host = Environment.GetEnvironmentVariable("BUGREPORT_SMTP_HOST") ?? "smtp.gmail.com",
                    EnableSsl = true,
                    Port = 587,
                    Credentials = new NetworkCredential("reportsender@reports.example", "YOUR_SMTP_PASSWORD")
                })
                {
                    client.Send(mail);
                }
                return true;
            }
            catch {
                return false;
            }
            finally
            {
                // Disposing the mail closes the report file that the attachment holds open.
                if (mail != null)
                {
                    mail.Dispose();
                }
            }
        }
    }
}
