// Stand-in for the Actipro recent-document list (DocumentManagement: RecentDocumentManager,
// IDocumentReference, DocumentReference). The manager is an element without a look, declared in
// XAML to hold the list; Serialize/Deserialize write and read the list as XML.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace ActiproSoftware.Windows.DocumentManagement
{
    public interface IDocumentReference
    {
        Uri Location { get; }

        string Description { get; set; }

        DateTime LastOpenedDateTime { get; set; }
    }

    public class DocumentReference : IDocumentReference
    {
        public DocumentReference(Uri location)
        {
            Location = location;
        }

        public Uri Location { get; private set; }

        public string Description { get; set; }

        public DateTime LastOpenedDateTime { get; set; }

        /// <summary>
        /// The picture shown with the entry; it is not serialized.
        /// </summary>
        public ImageSource ImageSourceLarge { get; set; }
    }

    public class RecentDocumentManager : FrameworkElement
    {
        public RecentDocumentManager()
        {
            Documents = new ObservableCollection<IDocumentReference>();
        }

        public ObservableCollection<IDocumentReference> Documents { get; private set; }

        /// <summary>
        /// Stamps the document at the location as opened now, adding it if it is not listed.
        /// </summary>
        public void NotifyDocumentOpened(Uri location)
        {
            IDocumentReference document = Documents.FirstOrDefault(d => d.Location == location);
            if (document == null)
            {
                document = new DocumentReference(location);
                Documents.Add(document);
            }
            document.LastOpenedDateTime = DateTime.Now;
        }

        public string Serialize()
        {
            return new XElement("RecentDocuments",
                Documents.Select(d => new XElement("Document",
                    new XAttribute("Location", d.Location.OriginalString),
                    new XAttribute("Description", d.Description ?? string.Empty),
                    new XAttribute("LastOpened", d.LastOpenedDateTime.ToString("o", CultureInfo.InvariantCulture))))).ToString();
        }

        /// <summary>
        /// Replaces the list with the one in the XML that Serialize wrote; throws on other text.
        /// </summary>
        public void Deserialize(string xml)
        {
            XElement root = XElement.Parse(xml);
            var documents = root.Elements("Document").Select(e => new DocumentReference(new Uri((string)e.Attribute("Location"), UriKind.RelativeOrAbsolute))
            {
                Description = (string)e.Attribute("Description"),
                LastOpenedDateTime = DateTime.Parse((string)e.Attribute("LastOpened"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            }).ToList();

            Documents.Clear();
            foreach (DocumentReference document in documents)
                Documents.Add(document);
        }
    }
}
