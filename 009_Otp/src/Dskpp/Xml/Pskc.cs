using System;
using System.Xml.Serialization;

namespace Dskpp.Xml
{
    // The PSKC (RFC 6030) key container that a DSKPP server returns in its KeyPackage, and the
    // xmldsig KeyInfo that a server hello may carry, with only the members the client reads.

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class KeyContainerType {
        /// <summary>
        /// Each KeyPackage element becomes one entry, with no wrapping element around them.
        /// </summary>
        [XmlElementAttribute("KeyPackage")]
        public KeyPackageType[] KeyPackage { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class KeyPackageType {
        public DeviceInfoType DeviceInfo { get; set; }

        public KeyType Key { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class DeviceInfoType {
        public string UserId { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class KeyType {
        public string Issuer { get; set; }

        public AlgorithmParametersType AlgorithmParameters { get; set; }

        public KeyDataType Data { get; set; }

        public PolicyType Policy { get; set; }

        /// <summary>
        /// Algorithm is read from an attribute of Key, not from a child element.
        /// </summary>
        [XmlAttributeAttribute(DataType="anyURI")]
        public string Algorithm { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class AlgorithmParametersType {
        /// <summary>
        /// Items holds Suite strings and ResponseFormat objects in document order, so readers must
        /// test each item's type.
        /// </summary>
        [XmlElementAttribute("Suite", typeof(string))]
        [XmlElementAttribute("ResponseFormat", typeof(AlgorithmParametersTypeResponseFormat))]
        public object[] Items { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(AnonymousType=true, Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class AlgorithmParametersTypeResponseFormat {
        /// <summary>
        /// The value is read as a uint, so a negative or non-numeric Length fails deserialization.
        /// </summary>
        [XmlAttributeAttribute()]
        public uint Length { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class KeyDataType {
        public longDataType Counter { get; set; }

        public intDataType TimeInterval { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class longDataType {
        /// <summary>
        /// Only PlainValue is mapped. Item is a boxed long when that element is present and null
        /// otherwise.
        /// </summary>
        [XmlElementAttribute("PlainValue", typeof(long))]
        public object Item { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class intDataType {
        /// <summary>
        /// Item is a boxed int when PlainValue is present and null otherwise.
        /// </summary>
        [XmlElementAttribute("PlainValue", typeof(int))]
        public object Item { get; set; }
    }

    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public class PolicyType {
        [XmlElementAttribute("KeyUsage")]
        public KeyUsageType[] KeyUsage { get; set; }
    }

    /// <summary>
    /// This type has no members, so the element's content is skipped when it is read.
    /// </summary>
    [SerializableAttribute]
    [XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#")]
    public class KeyInfoType {
    }
}
