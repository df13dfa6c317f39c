/*
 * Exercises the mailing passes end to end against the maildb and monitoring databases. Each test
 * clears the tables it uses with Support.Reset, seeds rows with Support.Sql, may replace the
 * account file through Support.Folder, and calls one Email entry point. It then inspects the
 * captured messages from Support.Mails and the log text from Support.Logged. SendAllMails runs
 * every queue in one pass and must end its log with "Last Run." even when a step fails.
 * Single-queue methods get 1 as their argument, and sent rows are either marked or no longer found
 * in their table.
 */
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Mailing.App_code;
using Xunit;

namespace Mailing.Tests
{
    public class PassTests
    {
        [Fact]
        public void Without_the_account_file_the_pass_logs_its_error_and_sends_nothing()
        {
            Support.Reset("tab_enquete_sent");
            Support.Sql("maildb", "insert into tab_enquete_sent(email,sujet,corps) values ('s@client.example','Enquête','x')");
            // Folder with no argument leaves no account file in place, so the seeded survey must
            // not be sent.
            Support.Folder();
            Email.SendAllMails();
            // The not-found message plus the closing line show the pass logs the failure and still
            // runs to its end rather than stopping.
            Assert.Contains("est non trouvé", Support.Logged());
            Assert.EndsWith("Last Run.", Support.Logged());
            Assert.Empty(Support.Mails());
        }

        [Fact]
        public void The_pass_sends_the_queues_of_maildb_and_the_alerts_of_monitoring()
        {
            Support.Reset("tab_enquete_sent", "monitoring_alertes", "mail_histo", "tab_invitations");
            Support.Sql("maildb", "insert into tab_enquete_sent(email,sujet,corps) values ('s@client.example','Enquête','x')");
            Support.Sql("monitoring", "insert into monitoring_alertes(titre,message,destinataires) values ('Base','plein','dba@client.example')");
            // No Folder call here, so the reset configuration is used; one survey and one alert
            // are queued, which is why exactly two messages are expected.
            Email.SendAllMails();
            Assert.Equal(2, Support.Mails().Length);
            Assert.EndsWith("Last Run.", Support.Logged());
        }

        [Fact]
        public void Mail_queue_sends_NBCL_rows_with_reply_to_and_attachment_and_keeps_invalid_and_later_rows()
        {
            Support.Reset("mail_histo");
            var folder = Support.Folder("<EmailConfig>" + Support.Account("compte", "1") + "</EmailConfig>");
            Support.Sql("maildb", "insert into mail_histo(destinataire,sujet,corps) values ('pas une adresse','Invalide','x')");
            // The attachment name carries a "../" directory part; a later assertion shows only the
            // bare file name is written into the account folder.
            Support.Sql("maildb", "insert into mail_histo(destinataire,sujet,corps,repondrea,piecejointe,nompiecejointe) values ('a@client.example','Avec piece jointe','<p>Bonjour</p>','reponse@client.example',@bytes,'../rapport.txt')",
                new SqlParameter("@bytes", new byte[] { 0x68, 0x69 }));
            for (int i = 1; i <= 5; i++)
                Support.Sql("maildb", $"insert into mail_histo(destinataire,sujet,corps,repondrea) values ('n{i}@client.example','Sujet {i}','x','')");
            // Seven rows are queued in id order: the invalid address, the attachment row, then n1
            // to n5. Taking the first five rows gives the invalid one (logged and kept), the
            // attachment row and n1 to n3, so four mails go out and n4 and n5 wait for a later
            // pass.
            Email.BulkEmail_From_DB(1);
            var mails = Support.Mails();
            Assert.Equal(4, mails.Length);
            var attached = mails.Single(m => m.Contains("Avec piece jointe"));
            Assert.Contains("Reply-To: reponse@client.example", attached);
            Assert.Contains("rapport.txt", attached);
            // The two attachment bytes appear base64-encoded in the message, and the same bytes
            // are saved as a text file that reads "hi".
            Assert.Contains("aGk=", attached);
            Assert.Equal("hi", File.ReadAllText(Path.Combine(folder, "rapport.txt")));
            // Sent rows are no longer found in mail_histo; the invalid row stays queued next to
            // the two rows beyond the batch.
            Assert.Equal(new object[] { "pas une adresse", "n4@client.example", "n5@client.example" },
                Support.Sql("maildb", "select destinataire from mail_histo order by idmailhisto"));
            Assert.Contains("Adresse non valide: pas une adresse", Support.Logged());
        }

        [Fact]
        public void Surveys_are_sent_then_marked()
        {
            Support.Reset("tab_enquete_sent");
            Support.Sql("maildb", "insert into tab_enquete_sent(email,sujet,corps) values ('s@client.example','Enquête','<p>Votre avis</p>')");
            Email.BulkSurvey_From_DB(1);
            Assert.Contains("Votre avis", Support.Mails().Single());
            // Surveys are flagged through the result column once sent.
            Assert.Equal(true, Support.Sql("maildb", "select result from tab_enquete_sent").Single());
        }

        [Fact]
        public void Appointments_are_written_as_ics_attached_then_marked()
        {
            Support.Reset("tab_invitations");
            Support.Sql("maildb", "insert into tab_invitations(email,sujet,corps,ics) values ('i@client.example','Réunion','x','BEGIN:VCALENDAR')");
            Email.BulkAppoint_From_DB(1);
            Assert.Contains(".ics", Support.Mails().Single());
            // The ics text of the row is written to a file under Home/invitations, and that file
            // is attached to the mail.
            Assert.Equal("BEGIN:VCALENDAR", File.ReadAllText(Directory.GetFiles(Path.Combine(Support.Home, "invitations")).Single()).Trim());
            Assert.Equal(true, Support.Sql("maildb", "select sent from tab_invitations").Single());
        }

        [Fact]
        public void Alerts_of_monitoring_are_sent_then_marked()
        {
            Support.Reset("monitoring_alertes");
            Support.Sql("monitoring", "insert into monitoring_alertes(titre,message,destinataires) values ('Base','plein','dba@client.example')");
            Email.SendAlertsDB();
            var mail = Support.Mails().Single();
            Assert.Contains("Subject: Alerte Base Cloud", mail);
            // The subject wraps the alert title as "Alerte <titre> Cloud", and the body joins
            // title and message with " :  " (two spaces after the colon).
            Assert.Contains("Base :  plein", mail);
            Assert.Equal(true, Support.Sql("monitoring", "select sent from monitoring_alertes").Single());
        }

        [Fact]
        public void Accounts_both_mailtypes_deliver_from_a_random_start_to_every_recipient()
        {
            Support.Reset();
            // Keeps sending until messages from both mailing1 and another sender have been
            // captured, up to 30 tries; the short sleep spaces the calls so the random starting
            // account can differ between them.
            for (int i = 0; i < 30 && Support.Mails().Select(m => m.Contains("X-MailFrom: mailing1") ? 1 : 2).Distinct().Count() < 2; i++)
            {
                System.Threading.Thread.Sleep(20);
                // Even and odd tries alternate ";" and "," between the two addresses, so both
                // separators are checked.
                Assert.Equal("Email sent", Email.SendingEmail(i % 2 == 0 ? "a@client.example; b@client.example" : "a@client.example,b@client.example", "Comptes", "x"));
            }
            Assert.Contains(Support.Mails(), m => m.Contains("X-MailFrom: mailing1"));
            Assert.Contains(Support.Mails(), m => m.Contains("X-MailFrom: mailing2"));
            // Spaces are stripped before comparing, so each message must list both recipients
            // whichever separator was used.
            Assert.All(Support.Mails(), m => Assert.Contains("X-RcptTo:a@client.example,b@client.example", m.Replace(" ", "")));
        }

        [Fact]
        public void Accounts_an_incomplete_one_is_skipped_and_none_complete_sends_nothing()
        {
            Support.Reset();
            // The empty third argument makes the first account incomplete; every send must then
            // come from the complete account.
            Support.Folder("<EmailConfig>" + Support.Account("incomplet", "1", "") + Support.Account("complet", "1") + "</EmailConfig>");
            for (int i = 0; i < 4; i++)
                Assert.Equal("Email sent", Email.SendingEmail("a@client.example", "Compte", "x"));
            // The comma inside the display name must not split the list; only the bare address
            // reaches the envelope.
            Assert.Equal("Email sent", Email.SendingEmail("Dupont, Jean <jean@client.example>; b@client.example", "Compte", "x"));
            Assert.Contains(Support.Mails(), m => m.Replace(" ", "").Contains("X-RcptTo:jean@client.example,b@client.example"));
            Assert.All(Support.Mails(), m => Assert.Contains("X-MailFrom: complet@", m));
            Support.Folder("<EmailConfig>" + Support.Account("incomplet", "1", "") + "</EmailConfig>");
            // With only the incomplete account left, the call answers with the parameter error and
            // sends nothing.
            Assert.Equal("Paramètres Email incorrects", Email.SendingEmail("a@client.example", "Compte", "x"));
            Support.Folder();
            // With no account file at all, the answer starts with the no-account message.
            Assert.StartsWith("No Email Account found", Email.SendingEmail("a@client.example", "Compte", "x"));
            // Four single sends plus the two-recipient send make five messages; the two failed
            // calls added none.
            Assert.Equal(5, Support.Mails().Length);
        }

        [Fact]
        public void A_mailbox_still_busy_on_the_second_try_leaves_its_row_queued_and_the_pass_goes_on()
        {
            Support.Reset("tab_enquete_sent", "monitoring_alertes", "mail_histo", "tab_invitations");
            // The account's port 2525 is replaced by the port of a server that stays busy, so the
            // send fails even on its second try.
            Support.Folder("<EmailConfig>" + Support.Account("compte", "1").Replace("2525", Support.BusySmtp().ToString()) + "</EmailConfig>");
            Support.Sql("maildb", "insert into mail_histo(destinataire,sujet,corps,repondrea) values ('a@client.example','Occupé','x','')");
            Email.SendAllMails();
            Assert.EndsWith("Last Run.", Support.Logged());
            // The unsent row is still in mail_histo, while the log shows the pass finished.
            Assert.Equal(new object[] { "a@client.example" }, Support.Sql("maildb", "select destinataire from mail_histo"));
        }

        [Fact]
        public void Embedded_logo_goes_inline_into_the_html_view()
        {
            Support.Reset("tab_enquete_sent");
            Support.Sql("maildb", "insert into tab_enquete_sent(email,sujet,corps) values ('s@client.example','Logo','<p>x</p>')");
            var folder = Support.Folder("<EmailConfig>" + Support.Account("compte", "1") + "</EmailConfig>");
            // The images that ship in App_Data: the one usp_get_logo names and GetLogo's default.
            foreach (var image in Directory.GetFiles(Path.Combine(Support.Home, "App_Data")).Where(f => !f.EndsWith(".xml")))
                File.Copy(image, Path.Combine(folder, "App_Data", Path.GetFileName(image)));
            Email.BulkSurvey_From_DB(1, true);
            // icon 0, as alerts send: usp_get_logo is not read there, so GetLogo's default file is used.
            Assert.Equal("Email sent", Email.SendingEmail("dba@client.example", "Alerte", "<p>x</p>", "", 0, true));
            Assert.Equal(2, Support.Mails().Length);
            foreach (var mail in Support.Mails())
            {
                // The optional "3D" accepts a quoted-printable body where "=" is written "=3D";
                // the captured group is the cid the html refers to.
                var id = System.Text.RegularExpressions.Regex.Match(mail, "src=(?:3D)?'cid:([^']+)'").Groups[1].Value;
                Assert.NotEmpty(id);
                // The header is compared lowercased, so the case of Content-ID in the message does
                // not matter.
                Assert.Contains("content-id: <" + id + ">", mail.ToLower());
                Assert.Contains("image/jpeg", mail);
            }
        }
    }
}
