using System;
using System.Xml.Linq;

namespace SolmeRix.Communications
{
    /// <summary>
    /// Cursor-on-Target event with a single point, converted to and from XML.
    /// </summary>
    public class CoTDoppler
    {
        //   "type" (always "b-m-p-s-p-i")
        //   "uid"
        //   "time", "start", "stale"
        //   "how" (always "m-g")
        //   "point" (element), with the attributes:
        //     "lat" (latitude in DEGREES)
        //     "lon" (longitude in DEGREES)
        //     "hae"
        //     "ce" (circular error in METERS)
        //     "le" (9999999.0 to indicate unknown)
        // * "uncertaintyEllipse", with:
        //   "major" (in METERS)
        //   "minor" (in METERS)
        //   "angle" (in DEGREES clockwise with respect to true north)

        public class CoTPoint
        {
            public double latitude { get; set; }
            public double longitude { get; set; }
            public double hae { get; set; }
            public double ce { get; set; }
            public double le { get; set; }

            public CoTPoint()
            {
                // 9999999.0 is the value meaning the linear error is unknown.
                le = 9999999.0;
            }
        }

        public class CoTEllipse
        {
            public double major { get; set; }
            public double minor { get; set; }
            public double angle { get; set; }

            public CoTEllipse()
            {

            }
        }

        public string type { get; set; }
        public string uid { get; set; }
        public DateTime time { get; set; }
        public DateTime start { get; set; }
        public DateTime stale { get; set; }
        public string how { get; set; }
        public string version { get; set; }

        public CoTPoint location { get; set; }
        public CoTEllipse uncertaintyEllipse { get; set; }

        public CoTDoppler()
        {
            // Defaults: fixed event type, how "m-g", and version "2.0".
            type = "b-m-p-s-p-i";
            how = "m-g";
            version = "2.0";
        }

        /// <summary>
        /// Writes only the first point and an empty detail element; the uncertainty ellipse is not
        /// written.
        /// </summary>
        private String ConvertToXMLCoT() //only supports one location point

{

            // Throws if location is null, so location must be set before conversion.
            XDocument CoT_Doc = new XDocument(
                        new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("event",
                            new XAttribute("type", type),
                            new XAttribute("uid", uid),
                            new XAttribute("time", time),
                            new XAttribute("start", start),
                            new XAttribute("stale", stale),
                            new XAttribute("how", how),
                            new XAttribute("version", version),
                            new XElement("point",
                                new XAttribute("lat", location.latitude),
                                new XAttribute("lon", location.longitude),
                                new XAttribute("hae", location.hae),
                                new XAttribute("ce", location.ce),
                                new XAttribute("le", location.le)),
                            new XElement("detail")));



            return CoT_Doc.ToString();

        }

        private void ConvertToCoTDoppler(String cotStr)

        {
            // The attribute casts below throw if "time", "start", "stale" or a point attribute is
            // missing or cannot be parsed.
            XDocument CoT_Doc = XDocument.Load(new System.IO.StringReader(cotStr));

            XElement cotElement = CoT_Doc.Element("event");

            type = (string)cotElement.Attribute("type");
            uid = (string)cotElement.Attribute("uid");
            time = (DateTime)cotElement.Attribute("time");
            start = (DateTime)cotElement.Attribute("start");
            stale = (DateTime)cotElement.Attribute("stale");

            how = (string)cotElement.Attribute("how");
            version = (string)cotElement.Attribute("version");

            XElement points = cotElement.Element("point");

            location = new CoTPoint();
            location.latitude = (double)points.Attribute("lat");
            location.longitude = (double)points.Attribute("lon");
            location.hae = (double)points.Attribute("hae");
            location.ce = (double)points.Attribute("ce");
            location.le = (double)points.Attribute("le");



        }



    }
}
