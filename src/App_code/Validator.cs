/*
 * Checks recipient strings before sending. A single address, or a list split on semicolons (or on
 * commas when there is no semicolon), is valid only if every entry matches one address pattern
 * once any display name in angle brackets is dropped.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Mailing.App_code
{
    public static class Validator
    {
        private static Regex CreateValidEmailRegex()
        {
            const string validEmailPattern = @"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|"
           + @"([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)"
            + @"@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$";


            // IgnoreCase lets the lowercase character classes accept uppercase letters as well.
            return new Regex(validEmailPattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Built once when the type loads and shared by every check.
        /// </summary>
        private static readonly Regex ValidEmailRegex = CreateValidEmailRegex();

        /// <summary>
        /// An empty list entry, such as one left by a trailing separator, fails the pattern, so
        /// "a;b;" is invalid as a whole.
        /// </summary>
        internal static bool EmailIsValid(string emailAddress)
        {
            string[] Emails = null;
            //**********
            bool CheckEmail = false;
            bool isValid = true;
            //**********
            if (emailAddress.Contains(";"))
            {
                Emails = emailAddress.Split(';');
            }
            // A list split by ";" keeps its commas, which may stand in a display name.
            else if (emailAddress.Contains(","))
            {
                Emails = emailAddress.Split(',');
            }

            if (!emailAddress.Contains(";") && !emailAddress.Contains(","))
            {
                CheckEmail = ValidEmailRegex.IsMatch(EmailWithoutName(emailAddress));
            }
            //**********
            if (Emails != null)
            {
                foreach(string email in Emails)
                {
                    isValid = ValidEmailRegex.IsMatch(EmailWithoutName(email));
                    if (isValid == false)
                    {
                        break;
                    }
                }
                // The first failing entry stops the loop. A list whose entries all pass gives
                // true.
                CheckEmail = isValid;
            }
            //**********
            return CheckEmail;
        }

        public static string EmailWithoutName(string Email)
        {
            string result;
            if (Email.Contains(">") && Email.Contains("<"))
            {
                int before = Email.IndexOf("<");
                int after = Email.IndexOf(">");
                // Takes the text between the first < and the first >. For example, "Name <addr>"
                // gives "addr".
                result = Email.Substring(before + 1, (after - 1) - before).Trim();
            }
            else
            {
                result = Email.Trim();
            }

            return result;
        }

        public static string RemoveHTMLTags(string HTMLCode)
        {
            // Removes everything from each < to the next >. For example, "<b>Hi</b>" gives "Hi",
            // and entities stay encoded.
            return Regex.Replace(HTMLCode, @"<[^>]*>", String.Empty);
        }
    }
}
