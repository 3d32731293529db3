namespace Dskpp.Xml
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public enum ValueFormatType {
        
        /// <remarks/>
        DECIMAL,
        
        /// <remarks/>
        HEXADECIMAL,
        
        /// <remarks/>
        ALPHANUMERIC,
        
        /// <remarks/>
        BASE64,
        
        /// <remarks/>
        BINARY,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public enum PINUsageModeType {
        
        /// <remarks/>
        Local,
        
        /// <remarks/>
        Prepend,
        
        /// <remarks/>
        Append,
        
        /// <remarks/>
        Algorithmic,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:pskc")]
    public enum KeyUsageType {
        
        /// <remarks/>
        OTP,
        
        /// <remarks/>
        CR,
        
        /// <remarks/>
        Encrypt,
        
        /// <remarks/>
        Integrity,
        
        /// <remarks/>
        Verify,
        
        /// <remarks/>
        Unlock,
        
        /// <remarks/>
        Decrypt,
        
        /// <remarks/>
        KeyWrap,
        
        /// <remarks/>
        Unwrap,
        
        /// <remarks/>
        Derive,
        
        /// <remarks/>
        Generate,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#", IncludeInSchema=false)]
    public enum ItemsChoiceType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        
        /// <remarks/>
        X509CRL,
        
        /// <remarks/>
        X509Certificate,
        
        /// <remarks/>
        X509IssuerSerial,
        
        /// <remarks/>
        X509SKI,
        
        /// <remarks/>
        X509SubjectName,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#", IncludeInSchema=false)]
    public enum ItemsChoiceType1 {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        
        /// <remarks/>
        PGPKeyID,
        
        /// <remarks/>
        PGPKeyPacket,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#", IncludeInSchema=false)]
    public enum ItemsChoiceType2 {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        
        /// <remarks/>
        KeyName,
        
        /// <remarks/>
        KeyValue,
        
        /// <remarks/>
        MgmtData,
        
        /// <remarks/>
        PGPData,
        
        /// <remarks/>
        RetrievalMethod,
        
        /// <remarks/>
        SPKIData,
        
        /// <remarks/>
        X509Data,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2001/04/xmlenc#", IncludeInSchema=false)]
    public enum ItemsChoiceType3 {
        
        /// <remarks/>
        DataReference,
        
        /// <remarks/>
        KeyReference,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public enum StatusCode {
        
        /// <remarks/>
        Continue,
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        Abort,
        
        /// <remarks/>
        AccessDenied,
        
        /// <remarks/>
        MalformedRequest,
        
        /// <remarks/>
        UnknownRequest,
        
        /// <remarks/>
        UnknownCriticalExtension,
        
        /// <remarks/>
        UnsupportedVersion,
        
        /// <remarks/>
        NoSupportedKeyTypes,
        
        /// <remarks/>
        NoSupportedEncryptionAlgorithms,
        
        /// <remarks/>
        NoSupportedMacAlgorithms,
        
        /// <remarks/>
        NoProtocolVariants,
        
        /// <remarks/>
        NoSupportedKeyPackages,
        
        /// <remarks/>
        AuthenticationDataMissing,
        
        /// <remarks/>
        AuthenticationDataInvalid,
        
        /// <remarks/>
        InitializationFailed,
        
        /// <remarks/>
        ProvisioningPeriodExpired,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public enum PlatformType {
        
        /// <remarks/>
        Hardware,
        
        /// <remarks/>
        Software,
        
        /// <remarks/>
        Unspecified,
    }
}
