using System;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Data;
using HtmlAgilityPack;

namespace Mailing.App_code
{
    public static class HtmlTools
    {
        public static string HtmltoText(string HTMLCode)
        {
            // Load the html into agility pack
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(HTMLCode);
            // One line per text node
            StringBuilder sb = new StringBuilder();
            // SafeSelectNodes gives an empty collection when there are no text nodes.
            foreach (HtmlNode node in doc.DocumentNode.SafeSelectNodes("//text()"))
            {
                sb.AppendLine(HtmlEntity.DeEntitize(node.InnerText.Trim())); 
            }

            return sb.ToString();
        }

        public static string FormatLineBreaks(string html)
        {
            // Remove CRs and turn LFs into spaces
            html = html.Replace("\r", "").Replace("\n", " ");

            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);

            // Remove comments, scripts, styles and the head.
            foreach (HtmlNode node in doc.DocumentNode.SafeSelectNodes("//comment() | //script | //style | //head"))
                node.ParentNode.RemoveChild(node);

            // Convert span and label tags to just their inner HTML: their children take their place.
            foreach (HtmlNode node in doc.DocumentNode.SafeSelectNodes("//span | //label"))
                node.ParentNode.RemoveChild(node, true);

            // Start new lines before and after all block-elements holding text.
            foreach (HtmlNode node in doc.DocumentNode.SafeSelectNodes("//p | //div"))
            {
                // Only a p or div whose direct text is not blank gets line breaks around it.
                // Containers that hold only elements do not.
                var txt = node.SelectSingleNode("text()");
                if (txt != null && txt.InnerHtml.Trim() != "")
                {
                    node.ParentNode.InsertBefore(doc.CreateTextNode("\r\n"), node);
                    node.ParentNode.InsertAfter(doc.CreateTextNode("\r\n"), node);
                }
            }
            // Replace BR elements with line-breaks.
            foreach (HtmlNode node in doc.DocumentNode.SafeSelectNodes("//br"))
                node.ParentNode.ReplaceChild(doc.CreateTextNode("\r\n"), node);

            // InnerText keeps HTML entities as written, so they are decoded for the plain-text view.
            return HtmlEntity.DeEntitize(doc.DocumentNode.InnerText.Trim());
        }

        static HtmlNodeCollection SafeSelectNodes(this HtmlNode node, string selector)
        {
            // Returns an empty collection instead of null, so the foreach loops above run zero
            // times when nothing matches.
            return node.SelectNodes(selector) ?? new HtmlNodeCollection(node); // `??` == "if null".
        }

        public static string GetLogo(int iconnect)
        {
            // This is the default logo name, used when the stored procedure returns no row.
            string ImageName = "qualipro.jpg";
            //************************************
            DataTable resultsTable = Database.GetdataFromDb("usp_get_logo", iconnect);
            if (resultsTable != null && resultsTable.Rows.Count > 0)
            {
                ImageName = resultsTable.Rows[0][0].ToString();
            }
            return ImageName;
        }

        public static string GetImageFileName(int iconnect)
        {
            // The logo file is looked up under App_Data in the working directory.
            return Directory.GetCurrentDirectory() + "/App_Data/" + GetLogo(iconnect);
        }

        public static AlternateView getEmbeddedImage(string Body, string filePath)
        {

            // The resource is always labelled image/jpeg, whatever the real format of the logo
            // file.
            LinkedResource inline = new LinkedResource(filePath, MediaTypeNames.Image.Jpeg);
            inline.ContentId = Guid.NewGuid().ToString();
            inline.ContentType.MediaType = MediaTypeNames.Image.Jpeg;
            inline.TransferEncoding = TransferEncoding.Base64;
            inline.ContentType.Name = inline.ContentId;
            // A new GUID content id links the img tag below to this resource inside one message.
            inline.ContentLink = new Uri("cid:" + inline.ContentId);

            AlternateView alternateView = AlternateView.CreateAlternateViewFromString(
            Body + "<br>" + "<img src='cid:" + inline.ContentId + "' alt='Qualipro'/>",
            Encoding.UTF8, "text/html");

            alternateView.LinkedResources.Add(inline);
            return alternateView;
        }
    }
}
