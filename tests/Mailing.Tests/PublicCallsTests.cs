/*
 * Covers the less used Email entry points, the account check and the database read helper. Each
 * test resets its tables, seeds maildb through Support.Sql, calls one public method with argument
 * 1 and inspects the captured mails and the table state. Meetings builds the shared fixture for
 * the two missing-address tests.
 */
using System;
using System.Linq;
using Mailing.App_code;
using Xunit;

namespace Mailing.Tests
{
    public class PublicCallsTests
    {
        /// <summary>
        /// Organiser M1 has an address, E1 has a null address, E2 an empty one and E3 a real one.
        /// Meeting 7 is two days ahead with E1, E2 and E3 invited; meeting 3 is two days past with
        /// only E2 invited.
        /// </summary>
        static void Meetings()
        {
            Support.Reset("employe", "reunion", "PresentR", "tab_ReunionMissingEmail");
            Support.Sql("maildb", "insert into employe values ('M1','Marie Org','marie@client.example',0),('E1','Anne Sans',null,0),('E2','Paul Sans','',1),('E3','Luc Avec','luc@client.example',1)");
            Support.Sql("maildb", "insert into reunion values (7,'Budget','M1',@date,'09:30')", new System.Data.SqlClient.SqlParameter("@date", DateTime.Today.AddDays(2)));
            Support.Sql("maildb", "insert into reunion values (3,'Ancienne','M1',@date,'10:00')", new System.Data.SqlClient.SqlParameter("@date", DateTime.Today.AddDays(-2)));
            Support.Sql("maildb", "insert into PresentR values (7,'E1'),(7,'E2'),(7,'E3'),(3,'E2')");
        }

        [Fact]
        public void BulkOtherMails_sends_then_marks_with_the_date()
        {
            Support.Reset("tab_mails_to_send_drabenia");
            Support.Sql("maildb", "insert into tab_mails_to_send_drabenia(email,sujet,corps,type) values ('o@client.example','Autre','<p>Divers</p>','info')");
            Email.BulkOtherMails_From_DB(1);
            Assert.Contains("Divers", Support.Mails().Single());
            // A sent row must get both its sent flag and a date.
            Assert.Equal(1L, Support.Sql("maildb", "select count(*) from tab_mails_to_send_drabenia where sent = 1 and datesent is not null").Single());
        }

        [Fact]
        public void BulkInvitationWithoutEmail_tells_the_organiser_once_per_invitee()
        {
            Meetings();
            // One call sends one mail to the organiser naming one invitee without address (Anne or
            // Paul) and records it for meeting 7. The next two calls add only one more mail: E1
            // and E2 are then both recorded, and E3 has an address. The past meeting 3 adds no
            // second E2 row.
            Email.BulkInvitationWithoutEmail_From_DB(1);
            var mail = Support.Mails().Single();
            Assert.Contains("X-RcptTo: marie@client.example", mail);
            Assert.Matches("<b>(Anne|Paul) Sans</b>", mail);
            Assert.Contains(DateTime.Today.AddDays(2).ToString("yyyy-MM-dd") + " 09:30", mail);
            Assert.Equal(1L, Support.Sql("maildb", "select count(*) from tab_ReunionMissingEmail where NR = 7 and sent = 1").Single());
            Email.BulkInvitationWithoutEmail_From_DB(1);
            Email.BulkInvitationWithoutEmail_From_DB(1);
            Assert.Equal(2, Support.Mails().Length);
            Assert.Equal(new object[] { "E1", "E2" }, Support.Sql("maildb", "select mat from tab_ReunionMissingEmail order by mat"));
        }

        [Fact]
        public void BulkInvitationWithoutEmail_History_lists_the_invitees_without_address_in_one_table()
        {
            Meetings();
            // E1 is already recorded as sent, so the history mail must list E2 only, while Luc has
            // an address and is left out.
            Support.Sql("maildb", "insert into tab_ReunionMissingEmail(NR,mat,sent) values (7,'E1',1)");
            Email.BulkInvitationWithoutEmail_History_From_DB(1);
            // Removing "=" soft line breaks and turning "=3D" back into "=" undoes the
            // quoted-printable wrapping before matching html.
            var mail = Support.Mails().Single().Replace("=\n", "").Replace("=3D", "=");
            Assert.Contains("X-RcptTo: marie@client.example", mail);
            Assert.Contains("<td> E2 </td><td> Paul Sans", mail);
            Assert.DoesNotContain("Luc", mail);
            Assert.DoesNotContain("Anne", mail);
        }

        [Fact]
        public void BulkCustomersUrl_mails_the_new_addresses_with_closed_links()
        {
            Support.Reset("tab_clients_cloud");
            Support.Sql("maildb", "insert into tab_clients_cloud values ('c@client.example','https://q.client.example','https://s.client.example','Client1')");
            Email.BulkCustomersUrl(1);
            var mail = Support.Mails().Single().Replace("=\n", "").Replace("=3D", "=");
            Assert.Contains("<a href=\"https://q.client.example\">Lien Qualipro </a><br>", mail);
            Assert.Contains("<a href=\"https://s.client.example\">Lien SuperDI</a>", mail);
        }

        [Fact]
        public void VerifEmailParameters_is_true_only_when_every_account_is_complete()
        {
            Support.Reset();
            // The reset configuration has complete accounts; one account with an empty field or no
            // account file at all both give false.
            Assert.True(Email.VerifEmailParameters());
            Support.Folder("<EmailConfig>" + Support.Account("a", "1") + Support.Account("b", "2", "") + "</EmailConfig>");
            Assert.False(Email.VerifEmailParameters());
            Support.Folder();
            Assert.False(Email.VerifEmailParameters());
        }

        [Fact]
        public void Database_reads_give_null_on_a_failed_query()
        {
            Support.Reset();
            // A failing query returns null instead of throwing, and its error, which names the
            // missing table, goes to the log.
            Assert.Null(Database.GetdataFromDb("select nothing from nowhere", 1));
            Assert.Contains("nowhere", Support.Logged());
            Assert.Equal("logo.png", HtmlTools.GetLogo(1));
        }
    }
}
