/*
 * XmlSerializer mappings for a CREDIT_CARD_RECEIPT document. The root holds a list of RECEIPT
 * elements, and each RECEIPT has an STYPE attribute and a list of LF line elements that carry text
 * plus string attributes. Every value stays a string. PrintReport in TerminalPlugin deserializes
 * the terminal's report text into these types and prints the text of each LF line.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Api.GlobalPayPlugin
{
    [XmlRoot(ElementName = "LF")]
    public class LF
    {

        [XmlAttribute(AttributeName = "LEN")]
        public string LEN { get; set; }

        [XmlAttribute(AttributeName = "H")]
        public string H { get; set; }

        [XmlAttribute(AttributeName = "B")]
        public string B { get; set; }

        [XmlAttribute(AttributeName = "ID")]
        public string ID { get; set; }

        [XmlAttribute(AttributeName = "ID_NAME")]
        public string ID_NAME { get; set; }

        /// <summary>
        /// The element's inner text. PrintReport skips lines where this is null and splits it on
        /// spaces into a left word and the rest.
        /// </summary>
        [XmlText]
        public string Text { get; set; }

        [XmlAttribute(AttributeName = "W")]
        public string W { get; set; }
    }

    [XmlRoot(ElementName = "RECEIPT")]
    public class RECEIPT
    {

        /// <summary>
        /// Repeated LF children map straight into this list with no wrapper element, and
        /// PrintReport checks the list for null before reading it.
        /// </summary>
        [XmlElement(ElementName = "LF")]
        public List<LF> LF { get; set; }

        [XmlAttribute(AttributeName = "STYPE")]
        public string STYPE { get; set; }
    }

    [XmlRoot(ElementName = "CREDIT_CARD_RECEIPT")]
    public class CREDIT_CARD_RECEIPT
    {

        [XmlElement(ElementName = "RECEIPT")]
        public List<RECEIPT> RECEIPT { get; set; }
    }

}
