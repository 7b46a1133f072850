// Stand-in for the MAPI item types of Aspose.Email (a paid library that is not served here). An
// item is read from the XML store described in PersonalStorage.cs; it saves itself as an HTML
// page, an MHTML document (through MimeKit) or a vCard 3.0 text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using MimeKit;

namespace Aspose.Email.Mapi
{
    public interface IMapiMessageItem { }

    public enum ContactSaveFormat { VCard }

    public abstract class MapiItem : IMapiMessageItem
    {
        internal readonly XElement Item;

        internal MapiItem(XElement item)
        {
            Item = item;
        }

        internal string Property(string name) => (string)Item.Element(name);
    }

    public class MapiMessage : MapiItem, IDisposable
    {
        internal MapiMessage(XElement item) : base(item) { }

        public string Subject => Property("Subject");
        public string SenderName => Property("SenderName");
        public string SenderEmailAddress => Property("SenderEmailAddress");
        public string DisplayTo => Property("DisplayTo");
        public DateTime ClientSubmitTime => Date("ClientSubmitTime");
        public DateTime DeliveryTime => Date("DeliveryTime");

        private DateTime Date(string name)
        {
            string value = Property(name);
            return value == null ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A MapiContact, MapiCalendar or MapiTask by the item's message class, else the message.
        /// </summary>
        public IMapiMessageItem ToMapiMessageItem()
        {
            switch ((string)Item.Attribute("class"))
            {
                case "IPM.Contact": return new MapiContact(Item);
                // Appointments and tasks come back as empty objects that read nothing from the
                // item, unlike Aspose.Email, whose converted items carry the message's properties.
                case "IPM.Appointment": return new MapiCalendar();
                case "IPM.Task": return new MapiTask();
                default: return this;
            }
        }

        /// <summary>
        /// The message as an HTML page: From, Sent, To and Subject above the body.
        /// </summary>
        private string Html()
        {
            Func<string, string> encode = WebUtility.HtmlEncode;
            return "<html><body><p><b>From:</b> " + encode(SenderName) + " &lt;" + encode(SenderEmailAddress) + "&gt;<br/>"
                + "<b>Sent:</b> " + encode(ClientSubmitTime.ToString()) + "<br/>"
                + "<b>To:</b> " + encode(DisplayTo) + "<br/>"
                + "<b>Subject:</b> " + encode(Subject) + "</p>"
                + "<p>" + encode(Property("Body")) + "</p></body></html>";
        }

        /// <summary>
        /// Only DefaultHtml and DefaultMhtml write a file, and EML or MSG throws here, while
        /// Aspose.Email saves a message in both of those formats.
        /// </summary>
        public void Save(string path, SaveOptions options)
        {
            if (options == SaveOptions.DefaultHtml)
                File.WriteAllText(path, Html(), Encoding.UTF8);
            else if (options == SaveOptions.DefaultMhtml)
            {
                var mime = new MimeMessage();
                if (!string.IsNullOrEmpty(SenderEmailAddress))
                    mime.From.Add(new MailboxAddress(SenderName ?? "", SenderEmailAddress));
                if (!string.IsNullOrEmpty(DisplayTo))
                    mime.Headers.Add(HeaderId.To, DisplayTo);
                if (Property("ClientSubmitTime") != null)
                    mime.Date = new DateTimeOffset(ClientSubmitTime, TimeSpan.Zero);
                mime.Subject = Subject ?? "";
                mime.Body = new MultipartRelated { new TextPart("html") { Text = Html() } };
                mime.WriteTo(path);
            }
            else
                throw NotReached.Error("Saving as EML or MSG");
        }

        public void Dispose() { }
    }

    public class ContactNames { public string DisplayName; }

    public class ContactTelephones { public string MobileTelephoneNumber, HomeTelephoneNumber; }

    public class ContactAddress { public string EmailAddress; }

    public class ContactAddresses { public ContactAddress Email1; }

    public class MapiContact : MapiItem
    {
        internal MapiContact(XElement item) : base(item) { }

        public ContactNames NameInfo => new ContactNames { DisplayName = Property("DisplayName") };

        public ContactTelephones Telephones => new ContactTelephones
        {
            MobileTelephoneNumber = Property("MobileTelephoneNumber"),
            HomeTelephoneNumber = Property("HomeTelephoneNumber")
        };

        public ContactAddresses ElectronicAddresses => new ContactAddresses { Email1 = new ContactAddress { EmailAddress = Property("Email1") } };

        /// <summary>
        /// Writes the contact as a vCard 3.0 text; a value that the contact lacks is left out.
        /// </summary>
        public void Save(string path, ContactSaveFormat format)
        {
            var card = new StringBuilder("BEGIN:VCARD\r\nVERSION:3.0\r\n");
            string name = Escape(NameInfo.DisplayName);
            card.Append("FN:" + name + "\r\nN:" + name + ";;;;\r\n");
            foreach (var line in new[] {
                new[] { "TEL;TYPE=CELL:", Telephones.MobileTelephoneNumber },
                new[] { "TEL;TYPE=HOME:", Telephones.HomeTelephoneNumber },
                new[] { "EMAIL;TYPE=INTERNET:", ElectronicAddresses.Email1.EmailAddress } })
                if (!string.IsNullOrEmpty(line[1]))
                    card.Append(line[0] + Escape(line[1]) + "\r\n");
            card.Append("END:VCARD\r\n");
            File.WriteAllText(path, card.ToString(), new UTF8Encoding(false));
        }

        private static string Escape(string value) =>
            (value ?? "").Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;").Replace("\r\n", "\\n").Replace("\n", "\\n");
    }

    /// <summary>
    /// Every member throws here, whereas Aspose.Email's MapiCalendar exposes the appointment's
    /// subject and start and saves it as an ICS file.
    /// </summary>
    public class MapiCalendar : IMapiMessageItem
    {
        public string Subject => throw NotReached.Error("MapiCalendar");
        public DateTime StartDate => throw NotReached.Error("MapiCalendar");
        public void Save(string path, Calendar.AppointmentSaveFormat format) => throw NotReached.Error("MapiCalendar.Save");
    }

    public class MapiTask : IMapiMessageItem { }

    public class MapiAttachment
    {
        private readonly XElement attachment;

        internal MapiAttachment(XElement attachment)
        {
            this.attachment = attachment;
        }

        public string LongFileName => (string)attachment.Attribute("name");

        public void Save(string path) => File.WriteAllBytes(path, Convert.FromBase64String(attachment.Value));
    }

    public class MapiAttachmentCollection : List<MapiAttachment> { }
}
