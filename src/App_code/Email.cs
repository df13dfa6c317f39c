/*
 * Drains queued outgoing mail from each configured database connection and sends it through the
 * SMTP accounts listed in the account file. SendAllMails walks the connection strings by index,
 * and for each one it sends surveys, then ordinary emails, then appointment invitations. A
 * connection named monitoring sends database alerts instead. Every bulk method reads rows from
 * Database, builds a subject, a body and an optional attachment, and hands them to SendingEmail,
 * which starts at a random account and rotates through the accounts until one returns the exact
 * string "Email sent". Only that string makes a bulk method mark its row as done, so a row whose
 * send fails stays queued for the next run.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using log4net;
using System.Net.Mail;
using System.Net;
using System.Configuration;
using System.Runtime.Serialization.Formatters.Binary;
using HtmlAgilityPack;

namespace Mailing.App_code
{
    public class Email
    {
        /// <summary>
        /// Cap on ordinary emails sent per connection in one run, read from the NBCL key with 5 as
        /// the default. BulkEmail_From_DB skips rows past this count, and those rows stay queued
        /// for a later run.
        /// </summary>
        static readonly int CNT = Config.Keyint("NBCL", 5);
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Any non-zero Withemb value turns on embedding the logo image in the HTML body for every
        /// send that SendAllMails and SendAlertsDB start, and for BulkCustomersUrl.
        /// </summary>
        static readonly bool Withemb = Config.Keyint("Withemb", 0) != 0;

        //************************************************************
        //send all mails in the file to the server
        //************************************************************
        public static void SendAllMails()
        {
            // Everything below runs only when the account file exists under the working directory
            // and holds at least one account, so the process must start with App_Data beside it.
            bool isXmlFile = File.Exists(Config.EmailsXmlFile());
            //*********************************************************************
            //send mails from Qualipro Cloud Databases
            //*********************************************************************
            if (isXmlFile && Config.EmailAccount_Number() > 0)
            {
                // The loop below visits connection strings 1 through DBnumber()-1 and never index
                // 0, so a result of 1 or less leaves nothing to process.
                if ((Database.DBnumber()- 1) <= 0)
                {
                    log.Error("No Database Connections found in app.Config file :" + AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                }
                else
                {
                    // Connections are addressed by their position in
                    // ConfigurationManager.ConnectionStrings. That same index travels as iconnect
                    // or icon into every Database call, into the logo lookup and into the log
                    // labels.
                    for (int iconnect = 1; iconnect <= (Database.DBnumber() - 1); iconnect++)
                    {
                        // The comparison lowercases the name, so a connection called Monitoring or
                        // MONITORING also takes the alert branch.
                        if (ConfigurationManager.ConnectionStrings[iconnect].Name.ToLower() != "monitoring")
                        {
                            //******************************************************
                            //surveys
                            BulkSurvey_From_DB(iconnect, Withemb);
                            //******************************************************
                            //Emails
                            //******************************************************
                            BulkEmail_From_DB(iconnect, Withemb);
                            //******************************************************

                            //******************************************************
                            //Appointments
                            //******************************************************
                            BulkAppoint_From_DB(iconnect, Withemb);
                            //******************************************************

                        }
                        else //for DB Monitoring
                        {
                            // SendAlertsDB takes no connection index, so it runs once for each
                            // connection whose name matches monitoring.
                            SendAlertsDB();
                        }
                    }
                }
            }  //Xml
            else if (isXmlFile)
            {
                // Reached when the account file exists but reports zero accounts, so nothing is
                // sent.
                log.Error(string.Format("Désolé je ne peux rien envoyer car le Fichier Xml {0} ne contient pas de comptes Emails.", Config.EmailsXmlFile()));
            }
            else //email File not found
            {
                // Reached when the account file is missing. The error is logged and no connection
                // is visited.
                log.Error(string.Format("Désolé je ne peux rien envoyer car le Fichier Xml {0} est non trouvé ou bien les paramètres sont incomplets.", Config.EmailsXmlFile()));
            }

            // Logged on every call, whichever branch ran, and marks the end of the pass.
            log.Info("Last Run.");
        }
        //************************************************************
        //delete all files and directories in a directory
        //************************************************************
        public static void Empty(System.IO.DirectoryInfo directory)
        {
            // The first delete that throws stops all later deletions, and the exception is
            // swallowed. The directory may therefore be left partly emptied without the caller
            // being told.
            try
            {
                foreach (FileInfo file in directory.GetFiles()) file.Delete();
                // Delete(true) removes each subdirectory together with everything inside it.
                foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
            }
            catch (Exception) { }
        }
        //************************************************************
        //Message-id header for email sender
        //************************************************************
        private static string RandomHeaderId()
        {
            // Each call makes a new GUID, so each message gets its own message-id. Both send
            // methods also write this id into their success log line, which lets a log entry be
            // matched to the mail it describes.
            string Seeder = System.Guid.NewGuid().ToString();
            string FromDomain = "mailer.example";
            // The result has the form <guid@domain>, with the angle brackets that a message-id
            // header value carries.
            return string.Format("<{0}@{1}>", Seeder, FromDomain);
        }
        //************************************************************
        //Random int for Email accounts display
        //************************************************************
        private static int Randomint()
        {
            Random _random = new Random();
            // The upper bound of Next is exclusive, so any account can be the start, and the
            // rotation in SendingEmail then moves on from that index.
            return _random.Next(0, Config.EmailAccount_Number());
        }
        //********************************************************************************
        //Method for sending specific email
        //********************************************************************************
        public static string SendEmail2(string smtpserver, int portnumber, string username, string password,
            bool enablessl, string emailfrom, string emailto, string subject, string body, string Attachedfile = "", int icon = 0, bool Withembedded = false)
        {
            //*********************************
            string HeaderId = RandomHeaderId();
            //*********************************
            try
            {
                // Uses the older System.Web.Mail API. SendingEmail picks this method for accounts
                // whose mailtype is "2".
                System.Web.Mail.MailMessage msg = new System.Web.Mail.MailMessage();
                msg.Body = body;
                msg.Headers.Add("message-id", HeaderId);
                const int serverAuthenticate = 1;
                const int serverUsingPort = 2;
                // Server, port and credentials are set as CDO configuration fields only when a
                // user name is given. With an empty user name, only SmtpMail.SmtpServer names the
                // server.
                if (username.Length > 0)
                {
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserver", smtpserver);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserverport", portnumber);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusing", serverUsingPort);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", serverAuthenticate);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusername", username);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendpassword", password);
                }
                msg.To = emailto;
                msg.From = emailfrom;
                // Line breaks become spaces because a header value may not contain raw CR or LF.
                // For example, "Report\r\nMay" becomes "Report  May", with two spaces.
                msg.Subject = subject.Replace('\r', ' ').Replace('\n', ' ');
                if (Attachedfile != "")
                {
                    msg.Attachments.Add(new System.Web.Mail.MailAttachment(Attachedfile));
                }
                msg.BodyFormat = System.Web.Mail.MailFormat.Html;
                System.Web.Mail.SmtpMail.SmtpServer = smtpserver;
                System.Web.Mail.SmtpMail.Send(msg);
                // icon 0 is the value SendAlertsDB passes, and in that case the log label stays
                // empty instead of being read from a connection string.
                string Baselabel = icon == 0 ? "" : ConfigurationManager.ConnectionStrings[icon].Name;
                log.Info(Baselabel + " Email Sent to:" + emailto + " , subject:" + subject + ";Id:" + HeaderId);
                return "Email sent";
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Returning the exception text instead of "Email sent" makes SendingEmail move on
                // to its next account.
                return ex.ToString();
            }
        }
        //********************************************************************************
        //Method for sending specifique email
        //********************************************************************************
        public static string SendEmail(string smtpserver, int portnumber, string username, string password,
            bool enablessl, string emailfrom, string emailto, string subject, string body, 
            string Attachedfile = "", int icon = 0, bool Withembedded = false, string replayto = "", string company = "QUALIPRO")
        {
            //*********************************
            bool isValid = Validator.EmailIsValid(emailto);
            //*********************************
            if (isValid == true)
            {

                // The client and the message are disposed when the method returns, including on
                // the retry path inside the recipients catch, which still uses both objects.
                using (SmtpClient client = new SmtpClient())
                {
                    using (System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage())
                    {
                        //*********************************
                        string HeaderId = RandomHeaderId();
                        //*********************************

                        try
                        {
                            // The From value is built as a display name followed by the sender
                            // address in angle brackets, for example "SALES <sender>". MailAddress
                            // then parses it into a name and an address.
                            company = company + " <" + emailfrom + ">";

                            msg.From = new MailAddress(company);
                            if (replayto != "")
                            {
                                // An empty replayto adds no Reply-To header.
                                msg.ReplyToList.Add(new MailAddress(replayto));
                            }
                            msg.Priority = MailPriority.High;
                            // When both separators are present the semicolon split wins, as in
                            // Validator.EmailIsValid, so a comma in a display name is kept.
                            if (emailto.Contains(";") || emailto.Contains(","))
                            {
                                string[] Emails = null;
                                if (emailto.Contains(";")) 
                                {
                                    Emails = emailto.Split(';');
                                }
                                else if (emailto.Contains(","))
                                {
                                    Emails = emailto.Split(',');
                                }
                                // Spaces are stripped only after the split, so the entries handed
                                // to MailAddress keep theirs. The stripped form is what the
                                // success log lines show.
                                emailto = emailto.Replace(" ", "");
                                if (Emails != null)
                                {
                                    foreach (string email in Emails)
                                    {
                                        // Each entry is one address, so a comma in its display
                                        // name is not read as a separator. An empty entry, as from
                                        // a trailing separator, makes MailAddress throw. The outer
                                        // catch then returns the exception text.
                                        msg.To.Add(new MailAddress(email));
                                    }
                                }
                            }
                            else
                            {
                                // A single recipient goes through To.Add(string), which also
                                // accepts a display name with the address in angle brackets.
                                msg.To.Add(emailto);
                            }
                            
                            // Same line-break flattening as in SendEmail2, applied before the
                            // subject is set.
                            msg.Subject = subject.Replace('\r', ' ').Replace('\n', ' ');
                            msg.Headers.Add("message-id", HeaderId);
                            //*****************************************
                            var plainView = AlternateView.CreateAlternateViewFromString(
                                HtmlTools.FormatLineBreaks(body), Encoding.UTF8, "text/plain");
                            // Both views carry the same content: plain text derived by
                            // FormatLineBreaks, and the HTML as given. In multipart/alternative
                            // the last part is the preferred one, so adding the HTML view second
                            // makes it the one that HTML-capable clients show.
                            var htmlView = AlternateView.CreateAlternateViewFromString(
                                body, Encoding.UTF8, "text/html");
                            if (Withembedded == true)
                            {
                                // With embedding on, the HTML view is replaced by one that appends
                                // the connection's logo as an inline image. The logo path is
                                // looked up in the database through icon, so icon must be a usable
                                // connection index here.
                                htmlView = HtmlTools.getEmbeddedImage(body, HtmlTools.GetImageFileName(icon));
                            }
                            msg.AlternateViews.Add(plainView);
                            msg.AlternateViews.Add(htmlView);
                            //*****************************************
                            msg.BodyEncoding = System.Text.Encoding.UTF8;
                            msg.SubjectEncoding = System.Text.Encoding.UTF8;
                            // IsBodyHtml applies to msg.Body, which is never set here, so the
                            // delivered content comes from the two alternate views.
                            msg.IsBodyHtml = true;
                            if (Attachedfile != "")
                            {
                                // Attachedfile is a path on disk and the file must exist.
                                // Otherwise the Attachment constructor throws and the general
                                // catch returns its text.
                                msg.Attachments.Add(new Attachment(Attachedfile));
                            }
                            client.Host = smtpserver;
                            client.Port = portnumber;
                            // The credentials are set on every call. SendingEmail only reaches
                            // this point with a non-empty user and password.
                            client.Credentials = new NetworkCredential(username, password);
                            client.EnableSsl = enablessl;
                            // A delivery failure for one or more recipients throws
                            // SmtpFailedRecipientsException, which the first catch handles. Any
                            // other failure falls through to the general catch.
                            client.Send(msg);
                        }

                            catch (SmtpFailedRecipientsException smp)
                        {
                            // Only the first failed recipient is examined, because both branches
                            // return. A busy or unavailable mailbox gets one more send after 5
                            // seconds; a failure of that send is returned as the exception text.
                            for (int i = 0; i < smp.InnerExceptions.Length; i++)
                            {
                                SmtpStatusCode status = smp.InnerExceptions[i].StatusCode;
                                if (status == SmtpStatusCode.MailboxBusy || status == SmtpStatusCode.MailboxUnavailable)
                                {
                                    // The thread is blocked for the whole wait, so each retried
                                    // message adds 5 seconds to the bulk run.
                                    System.Threading.Thread.Sleep(5000);
                                    try
                                    {
                                        client.Send(msg);
                                    }
                                    catch (Exception exception)
                                    {
                                        log.Error(exception.ToString());
                                        return exception.ToString();
                                    }
                                    // A successful retry returns here, so the common success lines
                                    // after the catch blocks are not reached.
                                    log.Info(ConfigurationManager.ConnectionStrings[icon].Name + " Email Sent:to:" + emailto + " , subject:" + subject + ";Id:" + HeaderId);
                                    return "Email sent";
                                }
                                else
                                {
                                    log.Error("Failed to deliver message to {0}" + smp.InnerExceptions[i].FailedRecipient);
                                    // This text is not "Email sent", so SendingEmail tries the
                                    // next account with the same recipients.
                                    return "Failed to deliver message to {0}" + smp.InnerExceptions[i].FailedRecipient;
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            log.Error(exception.ToString());
                            // The exception text is returned as the result, and SendingEmail
                            // treats it like any other failure.
                            return exception.ToString();
                        }

                        // Reached only when the first Send completed without throwing.
                        string Baselabel = icon == 0 ? "" : ConfigurationManager.ConnectionStrings[icon].Name;
                        log.Info(Baselabel + " Email Sent to:" + emailto + " , subject:" + subject + ";Id:" + HeaderId);
                        return "Email sent";

                    }
                }
            }
            else
            {
                // An invalid address returns before any SMTP work is done. SendingEmail keeps
                // calling this method for each remaining account and gets the same answer each
                // time, so the message is logged as not sent.
                log.Error("Data Base:" + ConfigurationManager.ConnectionStrings[icon].Name + "; Adresse non valide: " + emailto);
                return "Adresse non Valide";
            }


        }
        //********************************************************************************
        //method to check if we have valid email Parameters in the Xml file
        //********************************************************************************
        public static bool VerifEmailParameters()
        {
            // Returns true only when there is at least one account and every account has all six
            // fields non-empty. mailtype is not checked. One incomplete account makes the result
            // false, although the loop still runs over the rest.
            int Cnt = Config.EmailAccount_Number();
            bool isnotEmpty = true;
            //*******************************
            if (Cnt > 0)
            {
                for (int icount = 0; icount < Cnt; icount++)
                {
                    string servername = Config.Getconfig(icount, "smtp");
                    string Port = Config.Getconfig(icount, "port");
                    string User = Config.Getconfig(icount, "user");
                    string password = Config.Getconfig(icount, "password");
                    string ssl = Config.Getconfig(icount, "ssl");
                    string email = Config.Getconfig(icount, "email");
                    if (string.IsNullOrEmpty(servername) || string.IsNullOrEmpty(Port)
                        || string.IsNullOrEmpty(User) || string.IsNullOrEmpty(password)
                        || string.IsNullOrEmpty(ssl) || string.IsNullOrEmpty(email))
                    {
                        isnotEmpty= false;
                    }
                }
                return isnotEmpty; 
            }
            return false;
        }
        //*******************************************************
        //sending emails with different email accounts
        //*******************************************************
        public static string SendingEmail(string Toemail, string Subject, string Body, string Attachedfile = "",
            int icon=1, bool Withembedded = false, string replayto ="", string company = "QUALIPRO")
        {
            // The account count is read again at each loop test and at each rotation, so it has to
            // stay the same while one message is being sent.
            if (Config.EmailAccount_Number() > 0)
            {
                //*******************************
                int linenumber = Randomint();
                //*******************************
                int j = 0;
                string ret = "";
                // Each account gets at most one attempt: j counts the attempts, and the loop stops
                // at the first "Email sent". For example, with 3 accounts and a random start of 2,
                // the order is 2, then 0, then 1.
                while ((j < Config.EmailAccount_Number()) && ret != "Email sent")
                {
                    string servername = Config.Getconfig(linenumber, "smtp");
                    string Port = Config.Getconfig(linenumber, "port");
                    string User = Config.Getconfig(linenumber, "user");
                    string password = Config.Getconfig(linenumber, "password");
                    string ssl = Config.Getconfig(linenumber, "ssl");
                    string email = Config.Getconfig(linenumber, "email");
                    // mailtype is not part of the completeness check below. A value other than "1"
                    // or "2" leaves ret unchanged, so that account uses up an attempt without a
                    // send.
                    string mailtype = Config.Getconfig(linenumber, "mailtype");
                    //*********************************************************************
                    if (!string.IsNullOrEmpty(servername) && !string.IsNullOrEmpty(Port) && !string.IsNullOrEmpty(User) &&
                    !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(ssl) && !string.IsNullOrEmpty(email))
                    {
                        if (mailtype == "1")
                        {
                            // int.Parse and bool.Parse throw on a malformed port or ssl value.
                            // Nothing here catches that, so the exception leaves SendingEmail and
                            // also the bulk method that called it.
                            ret = SendEmail(servername, int.Parse(Port), User, password, bool.Parse(ssl), email, Toemail,
                                Subject, Body, Attachedfile, icon, Withembedded, replayto, company);
                        }
                        if (mailtype == "2")
                        {
                            ret = SendEmail2(servername, int.Parse(Port), User, password, bool.Parse(ssl), email, Toemail,
                                Subject, Body, Attachedfile, icon, Withembedded);
                        }
                    }
                    else
                    {
                        // An incomplete account only sets this message and the loop still moves
                        // on. If it is the last account tried, this message becomes the returned
                        // result.
                        ret = "Paramètres Email incorrects";
                    }
                    j++;
                    linenumber++;
                    // Wraps the index back to 0 after the last account, which gives the
                    // round-robin order.
                    if (linenumber == Config.EmailAccount_Number())
                    {
                        linenumber = 0;
                    }
                }//While
                // Logged once per message after all attempts, with the result of the last account
                // tried. The database label is read from connection string icon.
                if (ret != "Email sent")
                {
                    log.Error("Email not sent;" + ret + "; to: " + Toemail + "; subject: " + Subject + "; Data Base: " + ConfigurationManager.ConnectionStrings[icon].Name);
                }
                // Callers compare this value to "Email sent" to decide whether to mark their row
                // as sent.
                return ret;
            }
            else
            {
                log.Error("No Email Account found in Xml File");
                return "No Email Account found in Xml File : " + Config.EmailsXmlFile();
            }
        }
        //********************************************************************
        //method for sending biulk emails inside one database connection
        //********************************************************************
        public static void BulkEmail_From_DB(int iconnect, bool Withemb = false)
        {
            //*********************************
            int current = 0;
            // Rows are read by position: 0 is the id, 1 the recipient, 2 the subject and 3 the
            // body. When the table is wide enough, 5 is the reply-to, 6 the attachment content and
            // 7 the stored attachment name.
            DataTable listOfEmails = Database.GetEmailstosend(iconnect);
            string storedAttachmentName = "";
            string replayto = "";
            //*********************************
            if (listOfEmails != null && listOfEmails.Rows.Count > 0)
            {
                foreach (DataRow row in listOfEmails.Rows)
                {
                    current++;
                    // Only the first CNT rows are sent. For example, with CNT at 5 and 8 rows,
                    // rows 6 to 8 are still iterated but skipped, and they stay queued because
                    // they are never deleted.
                    if(current < CNT + 1)
                    {
                        int Id = int.Parse(row[0].ToString());
                        string Toemail = row[1].ToString();
                        string Subject = row[2].ToString();
                        string Body = row[3].ToString();
                        if (listOfEmails.Columns.Count > 5)
                            replayto = row[5].ToString();
                        string Attachedfile = "";
                        if (listOfEmails.Columns.Count > 7)
                            storedAttachmentName = row[7].ToString();
                        // Path.GetFileName keeps only the last path segment, so the file is always
                        // written in the working directory. For example, a stored name of
                        // "docs\report.pdf" becomes "report.pdf".
                        string attachmentName = string.IsNullOrEmpty(storedAttachmentName) ? "" : Path.GetFileName(storedAttachmentName);
                        if (!string.IsNullOrEmpty(attachmentName))
                        {
                            string attachmentPath = Path.Combine(Directory.GetCurrentDirectory(), attachmentName);
                            // ObjectToByteArray passes a byte[] column through unchanged and
                            // otherwise UTF-8 encodes the text form of the value.
                            byte[] ByteArray = Helper.ObjectToByteArray(row[6]);
                            if (File.Exists(attachmentPath))
                            {
                                // An earlier file with the same name, whether from a previous row
                                // or a previous run, is replaced by this row's content.
                                File.Delete(attachmentPath);
                            }
                            File.WriteAllBytes(attachmentPath, ByteArray);
                            Attachedfile = attachmentPath;
                        }
                        else
                        {
                            Attachedfile = "";
                        }
                        //*******************************
                        //send email to the SMTP server
                        //*******************************
                        if (SendingEmail(Toemail, Subject, Body, Attachedfile, iconnect, Withemb, replayto, ConfigurationManager.ConnectionStrings[iconnect].Name.ToUpper()) == "Email sent")
                        {
                            // Deleting the queue row is what keeps it from being sent again. A
                            // failed send leaves the row in place for the next run.
                            Database.DeletefromMailhisto(Id, iconnect);
                        }
                    }
                }
            }
            else
            {
                // Only the value "1" for this key turns on the no-work log line.
                if (Config.LognoEmail("LogNoEmail") == "1")
                {
                    log.Info("Database: " + ConfigurationManager.ConnectionStrings[iconnect].Name + " : No Email to send.");
                }
            }
        }
        //********************************************************************
        //method for sending bulk appointemnts inside one ddb connection
        //********************************************************************
        public static void BulkAppoint_From_DB(int iconnect, bool Withemb = false)
        {
            // The invitations folder under the working directory is created when it is missing and
            // then emptied. This removes .ics files left by earlier connections or runs before new
            // ones are written.
            string Tempfiles = Directory.GetCurrentDirectory() + "/invitations";
            Directory.CreateDirectory(Tempfiles);
            //empty the directory
            Empty(new DirectoryInfo(Tempfiles));
            //***************************
            DataTable Dt = Database.GetAppointstosend(iconnect);
            //***************************
            if (Dt != null && Dt.Rows.Count > 0)
            {
                foreach (DataRow row in Dt.Rows)
                {
                    string Id = row[0].ToString(); //id appointment
                    string Toemail = row[1].ToString(); //to 
                    string Subject = row[2].ToString(); //subject
                    string Body = row[3].ToString(); //body
                    // Each invitation gets a GUID file name so rows never overwrite one another.
                    // The file stays on disk until the folder is next emptied.
                    string Attachedfile = Directory.GetCurrentDirectory() + "\\invitations\\" + Guid.NewGuid().ToString() + ".ics";
                    // Column 4 holds the whole calendar text, which is written out as one line
                    // followed by a line terminator.
                    string[] ics = new string[] { row[4].ToString() };//RDV
                    File.WriteAllLines(Attachedfile, ics);
                    //*******************************
                    //sending email to the SMTP server
                    //*******************************
                    if (SendingEmail(Toemail, Subject, Body, Attachedfile, iconnect, Withemb, "", ConfigurationManager.ConnectionStrings[iconnect].Name.ToUpper()) == "Email sent")
                    {
                        // The row id is kept as text and parsed only after a successful send, and
                        // only then is the invitation marked as sent.
                        Database.UpdatefromInvitations(int.Parse(Id), iconnect);
                    }
                }
            }
            else
            {
                if (Config.LognoEmail("LogNoInvitataion") == "1")
                {
                    log.Info("Database: " + ConfigurationManager.ConnectionStrings[iconnect].Name + " : No Appointment to send.");
                }
            }
        }
        //********************************************************************
        //method for sending surveys inside one database connection
        //********************************************************************
        public static void BulkSurvey_From_DB(int iconnect, bool Withemb = false)
        {
            //********************************
            DataTable Dt = Database.GetSurveystosend(iconnect);
            // Read once per call and reused as the sender display name for every row.
            string baseName = ConfigurationManager.ConnectionStrings[iconnect].Name.ToUpper();
            //********************************
            if (Dt != null && Dt.Rows.Count > 0)
            {
                foreach (DataRow row in Dt.Rows)
                {
                    // The id is parsed before sending, so a non-numeric id throws before anything
                    // is sent for that row.
                    int Id = int.Parse(row[0].ToString()); 
                    string Toemail = row[1].ToString(); 
                    string Subject = row[2].ToString(); 
                    string Body = row[3].ToString(); 
                    //*******************************
                    //sending email to the SMTP server
                    //*******************************
                    if (SendingEmail(Toemail, Subject, Body,"", iconnect, Withemb, "", baseName) == "Email sent")
                    {
                        // Marks the survey as sent. After a failed send the survey stays queued
                        // for the next run.
                        Database.UpdatefromSurveys(Id, iconnect);
                    }
                }
            }
            else
            {
                if (Config.LognoEmail("LogNoEnquete") == "1")
                {
                    log.Info("Database: " + ConfigurationManager.ConnectionStrings[iconnect].Name + " : No Survey to send.");
                }
            }
        }
        //********************************************************************
        //method for sending bulk Other mails inside one database connection
        //********************************************************************
        public static void BulkOtherMails_From_DB(int iconnect, bool Withemb = false)
        {
            //********************************
            DataTable Dt = Database.GetOtherMailstosend(iconnect);
            //********************************
            if (Dt != null && Dt.Rows.Count > 0)
            {
                foreach (DataRow row in Dt.Rows)
                {
                    int Id = int.Parse(row[0].ToString()); 
                    string Toemail = row[1].ToString(); 
                    string Subject = row[2].ToString(); 
                    string Body = row[3].ToString(); 
                    string TypeOfEmail = row[4].ToString(); 
                    //*******************************
                    //sending email to the SMTP server
                    //*******************************
                    if (SendingEmail(Toemail, Subject, Body,"" , iconnect, Withemb, "", ConfigurationManager.ConnectionStrings[iconnect].Name.ToUpper()) == "Email sent")
                    {
                        // Only a successful send updates the row. A failed one is returned by the
                        // next query again.
                        Database.UpdatefromOtherEmail(Id, iconnect);
                    }
                }
            }
            else
            {
                if (Config.LognoEmail("LogNootherEmail") == "1")
                {
                    log.Info("Database: " + ConfigurationManager.ConnectionStrings[iconnect].Name + " : No (OtherEmail) to send.");
                }
            }
        }
        //***************************************************************************************
        //method for sending emails to Employees(guests in meetings without valid  Emails
        //****************************************************************************************
        public static void BulkInvitationWithoutEmail_History_From_DB(int iconnect, bool Withemb = false)
        {

            //********************************
            DataTable Dt = Database.GetInvitationsWithoutEmails_Historique(iconnect);
            //********************************
            if (Dt != null && Dt.Rows.Count > 0)
            {
                // Nothing is marked in the database after these sends, so the same rows are mailed
                // again on each call for as long as the query returns them.
                foreach (DataRow row in Dt.Rows)
                {
                    // The recipient is built as "name <address>" from columns 0 and 1.
                    // Validator.EmailWithoutName reduces it to the part inside the brackets for
                    // checking.
                    string Toemail = string.Format("{0} <{1}>", row[0].ToString().Trim(), row[1].ToString().Trim());
                    string Subject = "Invités Réunions Qualipro Sans Email";
                    // {0} is the HTML line break and {1} is the text from column 2, which is
                    // placed in the body as given.
                    string Body = string.Format(
                        "Bonjour {0} Vous aviez invité le(s) employé(s) suivant(s) dans des Réunions sur Qualipro,{0} " +
                        "mais ils n'ont pas d'adresses Emails valides.{0}" +
                        "Veuillez renseigner leurs Emails dans leurs fiches Employés sur Qualipro pour qu'il puissent recevoir,dans le futur, les invitations et les Notifications Qualipro.{0}{0}{1}",
                        "<br>", row[2].ToString()); 
                    //*******************************
                    //sending email to the SMTP server
                    //*******************************
                    SendingEmail(Toemail, Subject, Body,"", iconnect, Withemb, "", ConfigurationManager.ConnectionStrings[iconnect].Name.ToUpper());
                }
            }
            else
            {
                if (Config.LognoEmail("LogNootherEmail") == "1")
                {
                    log.Info("Database: " + ConfigurationManager.ConnectionStrings[iconnect].Name + " : No (OtherEmail) to send.");
                }
            }
        }
        /// <summary>
        /// Sends a fixed notice with two links to the address in column 0 of each row. The result
        /// is not checked and no row is updated. Embedding follows the class-level Withemb setting,
        /// since this method has no parameter for it.
        /// </summary>
        public static void BulkCustomersUrl(int iconnect)
        {

            //********************************
            DataTable Dt = Database.GetCustomersUrls(iconnect);
            //********************************
            if (Dt != null && Dt.Rows.Count > 0)
            {
                foreach (DataRow row in Dt.Rows)
                {
                    string Toemail = row[0].ToString();
                    string Subject = "Nouvelle Adresse Qualipro";
                    // Column 1 fills the first href and column 2 the second, each inserted as
                    // given.
                    string Body = string.Format(
                        "Bonjour <br> "
                        + "Suite au changement du Nom de Domaine de notre Serveur, merci de trouver ci-dessous les nouvelles adresses:<br> "
                        + "<a href=\"{0}\">Lien Qualipro </a><br>"
                        + "<a href=\"{1}\">Lien SuperDI</a><br>"
                        + "Nous Restons à votre disposition pour toute demande d'information.<br>"
                        + "Cordialmenet.<br><br> "
                        + "support@mailer.example<br>"
                        , row[1].ToString(), row[2].ToString()); 
                    //*******************************
                    //sending email to the SMTP server
                    //*******************************
                    SendingEmail(Toemail, Subject, Body, "", iconnect, Withemb, "", ConfigurationManager.ConnectionStrings[iconnect].Name.ToUpper());
                }
            }
            else
            {
                if (Config.LognoEmail("LogNootherEmail") == "1")
                {
                    log.Info("Database: " + ConfigurationManager.ConnectionStrings[iconnect].Name + " : No BulkCustomersUrl.");
                }
            }
        }
        //***************************************************************************************
        //method for sending emails to Employees(guests in meetings without valid  Emails
        //****************************************************************************************
        public static void BulkInvitationWithoutEmail_From_DB(int iconnect, bool Withemb = false)
        {

            //********************************
            DataTable Dt = Database.GetInvitationsWithoutEmails(iconnect);
            //********************************
            if (Dt != null && Dt.Rows.Count > 0)
            {
                foreach (DataRow row in Dt.Rows)
                {
                    // The recipient is "name <address>" from columns 0 and 1, and the same string
                    // is passed to the update below.
                    string Toemail = string.Format("{0} <{1}>", row[0].ToString(), row[1].ToString());
                    string Subject = string.Format("Réunion N° {0} sur Qualipro", row[2].ToString());
                    // Placeholders: {0} is a line break, {1} is column 5, {2} is column 2 (the
                    // meeting number), {3} is column 3 (the agenda), {4} is column 8, {5} is
                    // column 9 and {6} is column 7 (the planned date and time).
                    string Body = string.Format(
                        "Bonjour {0} " +
                        "L'invité{4} <b>{1}</b> à la réunion N° {2} n'a pas d'adresse Email valide sur Qualipro. {0} " +
                        "Veuillez renseigner son Adresse Email dans la Fiche Employé pour qu'{5} puisse recevoir les invitations et les notifications de Qualipro.  " +
                        "{0} {0} " +
                        "<b>Ordre du jour de la Réunion:</b> {3} {0} " +
                        "<b> Date et Heure prévue          :</b>{6} ", " <br> ", row[5].ToString(),
                        row[2].ToString(), row[3].ToString(), row[8].ToString(), row[9].ToString(), row[7].ToString());
                    //*******************************
                    //sending email to the SMTP server
                    //*******************************
                    string r = SendingEmail(Toemail, Subject, Body, "", iconnect, Withemb, "", ConfigurationManager.ConnectionStrings[iconnect].Name.ToUpper());
                    //*******************************
                    //update database
                    //*******************************
                    var reunion = row[2].ToString();
                    // Column 4 identifies the employee for the update and does not appear in the
                    // mail.
                    var employe = row[4].ToString();
                    if (r == "Email sent")
                    {
                        // The invitation is recorded only after a successful send, so a failed one
                        // is tried again on a later run.
                        Database.UpdateInvitationWithoutEmail(reunion, employe, Toemail, iconnect);
                    }
                }
            }
            else
            {
                if (Config.LognoEmail("LogNootherEmail") == "1")
                {
                    log.Info("Database: " + ConfigurationManager.ConnectionStrings[iconnect].Name + " : No (OtherEmail) to send.");
                }
            }
        }

        //********************************************************************
        //method for sending bulk Alert mails for DB monitoring
        //********************************************************************
        public static void SendAlertsDB()
        {
            //********************************
            DataTable Dt = Database.GetDbAlerts();
            //********************************
            if (Dt != null && Dt.Rows.Count > 0)
            {
                // Alert rows use column 0 for the id, columns 1 and 2 joined as the body, and
                // column 3 for the recipient.
                foreach (DataRow row in Dt.Rows)
                {
                    string Toemail = row[3].ToString(); 
                    string Subject = "Alerte Base Cloud";
                    // The body is column 1, a colon, then column 2. The sender display name falls
                    // back to SendingEmail's default because no company is passed below.
                    string Body = row[1].ToString() + " :  " + row[2].ToString(); 
                    //*******************************
                    //sending email to the SMTP server
                    //*******************************
                    if (SendingEmail(Toemail, Subject, Body,"", 0, Withemb,"") == "Email sent")
                    {
                        // Marking the alert keeps it from being mailed again. The icon 0 passed
                        // above leaves the success log label empty.
                        Database.UpdateAlertDb(int.Parse(row[0].ToString()));
                    }
                }
            }
            else
            {
                if (Config.LognoEmail("LogNoAlertsDB") == "1")
                {
                    // Looks the connection up by the name that SendAllMails matched on its way
                    // here.
                    log.Info("Database: " + ConfigurationManager.ConnectionStrings["monitoring"].Name + " : No (Alerts DB) to send.");
                }
            }
        }
    }
}
