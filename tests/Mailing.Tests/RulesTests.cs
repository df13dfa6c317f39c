/*
 * Checks the pure helpers and the configuration reader: address validation and name stripping,
 * html-to-text conversion, byte conversion, and settings and accounts read from the xml file of
 * the reset or replaced folder.
 */
using System;
using System.Text;
using Mailing.App_code;
using Xunit;

namespace Mailing.Tests
{
    public class RulesTests
    {
        [Fact]
        public void Validator_takes_an_address_or_a_list_whose_every_entry_is_an_address()
        {
            Assert.True(Validator.EmailIsValid("Jean Dupont <jean.dupont@client.example>"));
            Assert.True(Validator.EmailIsValid("a@client.example; b@client.example"));
            Assert.True(Validator.EmailIsValid("a@client.example,b@client.example"));
            Assert.True(Validator.EmailIsValid("Dupont, Jean <jean.dupont@client.example>; b@client.example"));
            // A trailing separator leaves an empty entry, which fails the rule that every entry
            // must be an address.
            Assert.False(Validator.EmailIsValid("a@client.example;"));
            Assert.False(Validator.EmailIsValid("a@client.example, pas une adresse"));
            Assert.False(Validator.EmailIsValid(".a@client.example"));
            Assert.False(Validator.EmailIsValid("a@client"));
            // Surrounding spaces are trimmed and a display name with its angle brackets is
            // dropped.
            Assert.Equal("a@client.example", Validator.EmailWithoutName(" Nom <a@client.example> "));
            Assert.Equal("a@client.example", Validator.EmailWithoutName(" a@client.example "));
        }

        [Fact]
        public void FormatLineBreaks_keeps_the_text_with_its_line_breaks()
        {
            var text = HtmlTools.FormatLineBreaks(
                "<head><title>t</title></head><script>x()</script><!-- c --><div><p>Bonjour</p><span>Ligne <b>gras</b></span><label></label><br>deux\r\nfin &amp; plus</div>");
            // Head, script, comment and empty label give no text, block ends become CRLF, a raw
            // CRLF inside text becomes one space, and &amp; is decoded.
            Assert.Equal("Bonjour\r\nLigne gras\r\ndeux fin & plus", text);
        }

        [Fact]
        public void HtmltoText_gives_one_line_a_text_node_and_nothing_without_any()
        {
            // Each text node is trimmed and ends with the platform newline; markup with no text
            // node gives an empty string.
            Assert.Equal("a\r\nb\r\n".Replace("\r\n", Environment.NewLine), HtmlTools.HtmltoText("<p> a </p><p>b</p>"));
            Assert.Equal("", HtmlTools.HtmltoText("<br/>"));
        }

        [Fact]
        public void ObjectToByteArray_keeps_bytes_and_encodes_other_values_as_utf8()
        {
            var bytes = new byte[] { 1, 2 };
            // A byte array comes back as the same instance rather than a copy; any other value is
            // UTF-8 encoded and null stays null.
            Assert.Same(bytes, Helper.ObjectToByteArray(bytes));
            Assert.Equal(Encoding.UTF8.GetBytes("é42"), Helper.ObjectToByteArray("é42"));
            Assert.Null(Helper.ObjectToByteArray(null));
        }

        [Fact]
        public void Config_reads_settings_and_the_accounts_of_the_xml()
        {
            Support.Reset();
            // An existing setting is read as a number, and an absent key falls back to the given
            // default.
            Assert.Equal(5, Config.Keyint("NBCL", 1));
            Assert.Equal(7, Config.Keyint("Absent", 7));
            Assert.Equal("0", Config.LognoEmail("Absent"));
            Assert.Equal(2, Config.EmailAccount_Number());
            // Account indices start at 0: with two accounts, index 1 is the second one and index 2
            // is out of range, so it gives null.
            Assert.Equal("2525", Config.Getconfig(1, "port"));
            Assert.Equal("2", Config.Getconfig(1, "mailtype"));
            Assert.Null(Config.Getconfig(2, "port"));
            Assert.Null(Config.Getconfig(0, "absent"));
            Support.Folder();
            Assert.Equal(0, Config.EmailAccount_Number());
            Assert.Null(Config.Getconfig(0, "smtp"));
            // An unclosed xml file counts as having no accounts, the same as a missing file.
            Support.Folder("<EmailConfig><compte1>");
            Assert.Equal(0, Config.EmailAccount_Number());
        }
    }
}
