using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using SolmeRix.Collectors;
using SolmeRix.Communications;
using SolmeRix.Data;
using SolmeRix.Logging;

using Doppler.GeoConversion;

namespace SolmeRix.Devices
{
    /// <summary>
    /// The direction finder of a site on another workstation. Reads the "site" documents that the
    /// other workstation's ComConnectionIPTCPServerRemoteSite sends over the XML link and feeds the
    /// site's position, frequency, heading, enabled state, bearings and text messages into its
    /// GeoSourceRemoteSite.
    /// </summary>
    public class RemoteDF : Device
    {
        private GeoSourceRemoteSite source;

        public RemoteDF(GeoSourceRemoteSite source, ComConnection connection)
            : base(connection)
        {
            this.source = source;
        }

        #region Receiving
        protected override void OnMessageReceived(MessageEventArgs e)
        {
            base.OnMessageReceived(e);

            try
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings()
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreWhitespace = true
                };

                XElement data;
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(Encoding.UTF8.GetString(e.Message.Data)), readerSettings))
                    data = XElement.Load(xmlReader);

                // The server reports its errors inside a "site" (or "status") document.
                XElement error = data.Element("error");
                if (error != null)
                {
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Remote site " + source.Name + " error: " + (string)error);
                    return;
                }

                if (data.Name.LocalName == "site")
                    DecodeSite(data);
            }
            catch (Exception ex)
            {
                ExceptionLogger.LogException(ex);
            }
        }

        /// <summary>
        /// The enabled state is taken first: a disabled source drops frequency writes.
        /// </summary>
        private void DecodeSite(XElement site)
        {
            XElement element = site.Element("enabled");
            if (element != null)
                source.Enabled = (bool)element;

            element = site.Element("location");
            if (element != null)
                source.GeoLocation = ReadLocation(element);

            element = site.Element("frequency");
            if (element != null)
                source.Frequency = HzToMHz((long)element);

            element = site.Element("heading");
            if (element != null)
                source.Heading = (double)element;

            foreach (XElement bearingElement in site.Elements("bearing"))
            {
                Bearing b = new Bearing()
                {
                    Value = (double)bearingElement.Element("value"),
                    Frequency = HzToMHz((long)bearingElement.Element("frequency")),
                    SMeter = (int)bearingElement.Element("smeter"),
                    StdDev = (double)bearingElement.Element("stddev"),
                    Location = ReadLocation(bearingElement.Element("location")),
                    SiteTimeStamp = (DateTime)bearingElement.Attribute("time"),
                    Heading = source.Heading
                };
                source.AddNewBearing(b);
            }

            element = site.Element("textmsg");
            if (element != null)
                TextMessageRemoteSiteControl.Instance.ReceiveTextFromSite(source, (string)element);
        }

        /// <summary>
        /// Frequencies travel as whole Hz and are held in MHz, e.g. 145500000 becomes 145.5.
        /// </summary>
        private static double HzToMHz(long hz)
        {
            return Math.Round(hz * 1.0E-06, 6);
        }

        private static GeographicalLocation ReadLocation(XElement location)
        {
            return new GeographicalLocation((double)location.Attribute("latitude"), (double)location.Attribute("longitude"));
        }
        #endregion

        #region Sending
        /// <summary>
        /// Sends a text to the remote workstation as its server reads it: a "site" document with
        /// this workstation's primary site id and name and a "textmsg" element.
        /// </summary>
        public void SendTextMessage(string text)
        {
            GeoSource primary = SourceBucket.PrimarySource;

            XDocument docToSend = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("site",
                    new XAttribute("siteid", primary.Guid.ToString()),
                    new XAttribute("name", primary.Name),
                    new XElement("textmsg", text)));

            using (MemoryStream mStream = new MemoryStream())
            {
                // UTF-8 without a byte order mark, as the server's documents are sent.
                using (StreamWriter writer = new StreamWriter(mStream, new UTF8Encoding(false)))
                {
                    docToSend.Save(writer);
                }
                SendMessage(new MessageSend(mStream.ToArray(), Message.MessageType.TEXT));
            }
        }
        #endregion
    }
}
