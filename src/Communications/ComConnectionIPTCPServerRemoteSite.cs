/*
 * Serves the state of the primary GeoSource to every connected TCP client as XML "site" documents
 * and takes "site" documents back. It follows the source bucket's primary source: on a change it
 * hooks that source's events and sends a status document, and each later bearing, location,
 * frequency or enable change sends another. Incoming bytes are queued per client on receipt and
 * parsed in the progress callback. There, frequency elements raise FrequencyChanged, and text
 * messages go to the matching remote site and are echoed back. Clients are registered on
 * connection, when all clients get the current status, and dropped when their session closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;

using SolmeRix.Data;
using SolmeRix.Collectors;
using SolmeRix.Logging;

using Doppler.GeoConversion;


namespace SolmeRix.Communications
{
    public class ComConnectionIPTCPServerRemoteSite : ComConnectionIPTCPServer
    {

        /// <summary>
        /// Keyed by session object. OnSessionReceiveComplete and OnProgressChanged index it
        /// directly, so they expect the session to be registered, and registering the same session
        /// twice throws in Add.
        /// </summary>
        private Dictionary<ComConnectionIPTCPServerSession, ClientDataVPN> vpnClientDictionary; // each client has a queue of messages sent from a remote site

        /// <summary>
        /// Raised with null EventArgs, so 145500000 Hz received arrives as a boxed 145.5 in sender.
        /// </summary>
        public event EventHandler FrequencyChanged; // raised with the received frequency in MHz as sender

        public ComConnectionIPTCPServerRemoteSite() : base()
        {
            vpnClientDictionary = new Dictionary<ComConnectionIPTCPServerSession, ClientDataVPN>();
            // Static bucket events, so the server follows whichever source becomes primary.
            SourceBucket.RealTimeSourceBucket.PrimarySourceChanged += new EventHandler(RealTimeSourceBucket_PrimarySourceChanged);
            SourceBucket.RealTimeSourceBucket.PrimarySourceRemoved += new EventHandler(RealTimeSourceBucket_PrimarySourceRemoved);
        }

        void RealTimeSourceBucket_PrimarySourceRemoved(object sender, EventArgs e)
        {
            // Removes the bearing, location and frequency handlers attached when the source became
            // primary.
            GeoSource temp = (GeoSource)sender;
            temp.BearingAdded -= new EventHandler<BearingArgs>(s_BearingAdded);
            temp.LocationChanged -= new EventHandler(s_LocationChanged);
            temp.FrequencyChanged -= new EventHandler(s_FrequencyChanged);
        }

        void RealTimeSourceBucket_PrimarySourceChanged(object sender, EventArgs e)
        {
            // The sender may be null, in which case no handlers are attached and clients receive
            // an error message instead of a status.
            GeoSource temp = (GeoSource)sender;
            if (temp != null)
            {
                temp.BearingAdded += new EventHandler<BearingArgs>(s_BearingAdded);
                temp.LocationChanged += new EventHandler(s_LocationChanged);
                temp.FrequencyChanged += new EventHandler(s_FrequencyChanged);
                temp.EnableChanged += new EventHandler(s_EnableChanged);
            }

            SendSiteStatus(temp);
        }

        /// <summary>
        /// Enable, frequency and location changes each resend the whole site document rather than
        /// only the changed value.
        /// </summary>
        void s_EnableChanged(object sender, EventArgs e)
        {
            SendSiteStatus((GeoSource)sender);
        }       
        
        void s_FrequencyChanged(object sender, EventArgs e)
        {
            SendSiteStatus((GeoSource)sender);
        }

        void s_LocationChanged(object sender, EventArgs e)
        {
            SendSiteStatus((GeoSource)sender);
         }

        private void SendSiteStatus(GeoSource s)
        {
            if (s != null)
            {
                XDocument docToSend = GetSiteDocument(s);
                SendToClients(docToSend);
            }
            else
            {
                // The text includes this server socket's local address.
                SendErrorMessageToClients("No direction finder connected at " + socket.LocalAddress);
            }
        }

        private static XDocument GetSiteDocument(GeoSource s)
        {
            // Frequency is held in MHz and sent as whole hertz, rounded away from zero, so 433.92
            // becomes 433920000.
            long hertz = (long)Math.Round(s.Frequency * 1000000.0, MidpointRounding.AwayFromZero);

            // siteid goes out as the Guid string and type as its integer value; other values use
            // the XML formatting of their types.
            XDocument docToSend = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("site",
                    new XAttribute("siteid", s.Guid.ToString()),  // sent as a string
                    new XAttribute("name", s.Name),
                    new XAttribute("type", (int)s.Type),
                    new XElement("location",
                        new XAttribute("latitude", s.GeoLocation.latitude.Value),
                        new XAttribute("longitude", s.GeoLocation.longitude.Value)),
                    new XElement("frequency", hertz), // integer in Hz
                    new XElement("heading", s.Heading),
                    new XElement("enabled", s.Enabled)
                    ));
            return docToSend;
        }

        void s_BearingAdded(object sender, BearingArgs e)
        {
            SendBearing((GeoSource)sender, e.Value);               
        }

        /// <summary>
        /// The bearing carries its own frequency, location and timestamp, which can differ from the
        /// site values sent with it.
        /// </summary>
        void SendBearing(GeoSource s, Bearing b)
        {
            XDocument docToSend = GetSiteDocument(s);
            long hertz = (long)Math.Round(b.Frequency * 1000000.0, MidpointRounding.AwayFromZero);

            XElement bearingElement;
            bearingElement = new XElement("bearing",
                new XAttribute("time", b.LocalTimeStamp), // date time
                new XElement("value", b.Value),
                new XElement("frequency", hertz),  // integer Hz
                new XElement("smeter", b.SMeter),
                new XElement("stddev", b.StdDev),
                new XElement("location",
                    new XAttribute("latitude", b.Location.latitude.Value),
                    new XAttribute("longitude", b.Location.longitude.Value)));

            // Appended under the root "site" element, after the enabled element.
            docToSend.Element("site").Add(bearingElement);

            SendToClients(docToSend);
        }

        private void SendToClients(XDocument docToSend)
        {
            foreach (ComConnectionIPTCPServerSession client in vpnClientDictionary.Keys)
            {
                ComConnectionIPTCPServer.SendXDocToClient(client, docToSend);
            }
        }
        private void SendErrorMessageToClients(string message)
        {
            foreach (ComConnectionIPTCPServerSession client in vpnClientDictionary.Keys)
            {
                SendErrorMessage(client, message);
            }
        }

        /// <summary>
        /// Registered before the base call. The current status, or the no-source error, then goes
        /// to all registered clients, so existing clients receive it again.
        /// </summary>
        protected override void OnClientConnectionMade(ComConnectionIPTCPServerSession client, SessionEventArgs e)
        {
            vpnClientDictionary.Add(client, new ClientDataVPN() { IPAddress = e.Socket.PeerAddress, Handle = e.Socket.Handle });
            base.OnClientConnectionMade(client, e);
            SendSiteStatus(SourceBucket.PrimarySource);
        }

        /// <summary>
        /// Bytes are read as UTF-8, as the documents declare, and queued; parsing happens later in
        /// OnProgressChanged with progress 0.
        /// </summary>
        protected override void OnSessionReceiveComplete(ComConnectionIPTCPServerSession client, byte[] data)
        {
            string clientMessage = System.Text.Encoding.UTF8.GetString(data);
            vpnClientDictionary[client].EnqueueMessage(clientMessage);
            // The base handler runs after the text is queued.
            base.OnSessionReceiveComplete(client, data);
        }

        /// <summary>
        /// Implementing class sets progress to 0 for new message, or new registered client; progress = 1 for a disconnected client
        /// </summary>
        protected override void OnProgressChanged(ComConnectionIPTCPServerSession client, int progress)
        {
            ClientDataVPN currentClient = vpnClientDictionary[client];
            switch (progress)
            {
                case dataReceived: // got a message from a client
                    // Drains every queued message. Each one is parsed on its own, and one that
                    // fails is answered with an error while the loop moves on to the next.
                    while (!currentClient.MessageQueueEmpty)
                    {
                        string message = currentClient.DequeueMessage();
                        StringReader reader = new StringReader(message);

                        try
                        {
                            // Each queued chunk must hold exactly one complete XML element, or the
                            // parse throws and the client is sent the parser's message. Root
                            // elements not named "site" are ignored.
                            XElement data = XElement.Load(reader);
                            if (data.Name.LocalName == "site")
                            {
                                XAttribute id = data.Attribute("siteid");
                                // A missing or malformed siteid throws, which rejects the whole
                                // message with an error.
                                Guid siteId = new Guid((string)id);

                                string name = (string)data.Attribute("name");

                                // go thru sub-elements
                                List<XElement> elements = data.Descendants().ToList();
                                foreach (XElement element in elements)
                                {
                                    string elementName = element.Name.LocalName;
                                    switch (elementName)
                                    {
                                        case "frequency":
                                            // The text must be an integer. 145500000 becomes 145.5
                                            // MHz after scaling and rounding to six decimals,
                                            // while text such as "1.5" throws.
                                            double hertz = (long)element;
                                            double megaHz = Math.Round(hertz * 0.000001, 6);
                                            if (FrequencyChanged != null)
                                            {
                                                FrequencyChanged(megaHz, null);
                                            }
                                            break;

                                        case "textmsg":
                                            string incomingTextMessage = (string)element;

                                            // Every remote site source whose Name equals the
                                            // message's name attribute gets the text, and each
                                            // match echoes it back to the sender; with no match
                                            // nothing is echoed.
                                            foreach (GeoSourceRemoteSite gs in SourceBucket.RealTimeSourceBucket.RemoteSiteSources)
                                            {
                                                if (gs.Name == name)
                                                {
                                                    TextMessageRemoteSiteControl.Instance.ReceiveTextFromSite(gs, incomingTextMessage);
                                                    SendTextMessage(client, incomingTextMessage);                                                
                                                }
                                            }
                                            break;

                                        default:
                                            break;
                                    }
                                }//for each element in the VPN data/xml message
                            }//if its a site
                        }
                        catch (Exception e) // whatever happens shouldn't crash the application; send back an error message
                        {
                            ExceptionLogger.LogException(e);
                            SendErrorMessage(client, e.Message);
                        }
                    }// while client queue nonempty
                    break;

                case clientClosed:
                    // From here on the session receives no broadcasts.
                    vpnClientDictionary.Remove(client);
                    break;

                default:
                    break;

            }//switch progress
        }

        public void SendTextMessage(ComConnectionIPTCPServerSession client, string text)
        {
            // Wraps the text in the current primary source's site document, so PrimarySource must
            // be non-null; when called from OnProgressChanged, a failure lands in its catch.
            XDocument docToSend = GetSiteDocument(SourceBucket.PrimarySource);
            docToSend.Element("site").Add(new XElement("textmsg", text));
            SendXDocToClient(client, docToSend);
        }

        private void SendErrorMessage(ComConnectionIPTCPServerSession client, string errMessage)
        {
            // XML 1.0 text cannot hold U+0000 and writing it would throw, so every NUL is removed
            // first: "ab\0c" becomes "abc".
            for (int i = errMessage.IndexOf('\0'); i >= 0; i = errMessage.IndexOf('\0'))
            {
                errMessage = errMessage.Remove(i, 1);
            }

            try
            {
                XDocument docToSend = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("site",
                        new XElement("error",
                            new XAttribute(XNamespace.Xml + "lang", "en"),
                            errMessage)));
                SendXDocToClient(client, docToSend);
            }
            catch (Exception)
            {
                // Failures are only printed to the debug output, so an error report never throws
                // back into its caller.
                System.Diagnostics.Debug.Print("Send error message fail");
            }
        }

    }
}
