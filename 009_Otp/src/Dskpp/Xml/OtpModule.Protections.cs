using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

namespace Dskpp.Xml
{
    #region PreSharedKeyProvTrigger
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    [XmlRootAttribute("KeyProvTrigger", Namespace="urn:ietf:params:xml:ns:keyprov:dskpp", IsNullable=false)]
    public class KeyProvTriggerType {
        private object itemField;

        private string versionField;

        /// <remarks/>
        [XmlElementAttribute("InitializationTrigger", typeof(InitializationTriggerType))]
        [XmlAnyElementAttribute()]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        /// <remarks/>
        [XmlAttributeAttribute()]
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class InitializationTriggerType {
        private DeviceIdentifierDataType deviceIdentifierDataField;

        private byte[] keyIDField;

        private TokenPlatformInfoType tokenPlatformInfoField;

        private AuthenticationDataType authenticationDataField;

        private string serverUrlField;

        private System.Xml.XmlElement anyField;

        /// <remarks/>
        public DeviceIdentifierDataType DeviceIdentifierData {
            get {
                return this.deviceIdentifierDataField;
            }
            set {
                this.deviceIdentifierDataField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute(DataType="base64Binary")]
        public byte[] KeyID {
            get {
                return this.keyIDField;
            }
            set {
                this.keyIDField = value;
            }
        }
        
        /// <remarks/>
        public TokenPlatformInfoType TokenPlatformInfo {
            get {
                return this.tokenPlatformInfoField;
            }
            set {
                this.tokenPlatformInfoField = value;
            }
        }
        
        /// <remarks/>
        public AuthenticationDataType AuthenticationData {
            get {
                return this.authenticationDataField;
            }
            set {
                this.authenticationDataField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute(DataType="anyURI")]
        public string ServerUrl {
            get {
                return this.serverUrlField;
            }
            set {
                this.serverUrlField = value;
            }
        }
        
        /// <remarks/>
        [XmlAnyElementAttribute()]
        public System.Xml.XmlElement Any {
            get {
                return this.anyField;
            }
            set {
                this.anyField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class DeviceIdentifierDataType {
        private object itemField;

        /// <remarks/>
        [XmlElementAttribute("DeviceId", typeof(DeviceInfoType))]
        [XmlAnyElementAttribute()]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class TokenPlatformInfoType {
        private PlatformType keyLocationField;

        private bool keyLocationFieldSpecified;

        private PlatformType algorithmLocationField;

        private bool algorithmLocationFieldSpecified;

        /// <remarks/>
        [XmlAttributeAttribute()]
        public PlatformType KeyLocation {
            get {
                return this.keyLocationField;
            }
            set {
                this.keyLocationField = value;
            }
        }

        /// <remarks/>
        [XmlIgnoreAttribute()]
        public bool KeyLocationSpecified {
            get {
                return this.keyLocationFieldSpecified;
            }
            set {
                this.keyLocationFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [XmlAttributeAttribute()]
        public PlatformType AlgorithmLocation {
            get {
                return this.algorithmLocationField;
            }
            set {
                this.algorithmLocationField = value;
            }
        }
        
        /// <remarks/>
        [XmlIgnoreAttribute()]
        public bool AlgorithmLocationSpecified {
            get {
                return this.algorithmLocationFieldSpecified;
            }
            set {
                this.algorithmLocationFieldSpecified = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class AuthenticationDataType {
        private string clientIDField;

        private object itemField;

        /// <remarks/>
        public string ClientID {
            get {
                return this.clientIDField;
            }
            set {
                this.clientIDField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute("AuthenticationCodeMac", typeof(AuthenticationMacType))]
        [XmlAnyElementAttribute()]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class AuthenticationMacType {
        private byte[] nonceField;

        private int iterationCountField;

        private bool iterationCountFieldSpecified;

        private MacType macField;

        /// <remarks/>
        [XmlElementAttribute(DataType="base64Binary")]
        public byte[] Nonce {
            get {
                return this.nonceField;
            }
            set {
                this.nonceField = value;
            }
        }
        
        /// <remarks/>
        public int IterationCount {
            get {
                return this.iterationCountField;
            }
            set {
                this.iterationCountField = value;
            }
        }

        /// <remarks/>
        [XmlIgnoreAttribute()]
        public bool IterationCountSpecified {
            get {
                return this.iterationCountFieldSpecified;
            }
            set {
                this.iterationCountFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public MacType Mac {
            get {
                return this.macField;
            }
            set {
                this.macField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class MacType {
        private string macAlgorithmField;

        private byte[] valueField;

        /// <remarks/>
        [XmlAttributeAttribute(DataType="anyURI")]
        public string MacAlgorithm {
            get {
                return this.macAlgorithmField;
            }
            set {
                this.macAlgorithmField = value;
            }
        }
        
        /// <remarks/>
        [XmlTextAttribute(DataType="base64Binary")]
        public byte[] Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    #endregion

    #region ClientHello
    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    [XmlRootAttribute("KeyProvClientHello", Namespace="urn:ietf:params:xml:ns:keyprov:dskpp", IsNullable=false)]
    public class KeyProvClientHelloPDU : AbstractRequestType {
        private DeviceIdentifierDataType deviceIdentifierDataField;

        private byte[] keyIDField;

        private byte[] clientNonceField;

        private AlgorithmsType supportedKeyTypesField;

        private AlgorithmsType supportedEncryptionAlgorithmsField;

        private AlgorithmsType supportedMacAlgorithmsField;

        private ProtocolVariantsType supportedProtocolVariantsField;

        private KeyPackagesFormatType supportedKeyPackagesField;

        private AuthenticationDataType authenticationDataField;

        private ExtensionsType1 extensionsField;

        /// <remarks/>
        public DeviceIdentifierDataType DeviceIdentifierData {
            get {
                return this.deviceIdentifierDataField;
            }
            set {
                this.deviceIdentifierDataField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute(DataType="base64Binary")]
        public byte[] KeyID {
            get {
                return this.keyIDField;
            }
            set {
                this.keyIDField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute(DataType="base64Binary")]
        public byte[] ClientNonce {
            get {
                return this.clientNonceField;
            }
            set {
                this.clientNonceField = value;
            }
        }
        
        /// <remarks/>
        public AlgorithmsType SupportedKeyTypes {
            get {
                return this.supportedKeyTypesField;
            }
            set {
                this.supportedKeyTypesField = value;
            }
        }
        
        /// <remarks/>
        public AlgorithmsType SupportedEncryptionAlgorithms {
            get {
                return this.supportedEncryptionAlgorithmsField;
            }
            set {
                this.supportedEncryptionAlgorithmsField = value;
            }
        }
        
        /// <remarks/>
        public AlgorithmsType SupportedMacAlgorithms {
            get {
                return this.supportedMacAlgorithmsField;
            }
            set {
                this.supportedMacAlgorithmsField = value;
            }
        }
        
        /// <remarks/>
        public ProtocolVariantsType SupportedProtocolVariants {
            get {
                return this.supportedProtocolVariantsField;
            }
            set {
                this.supportedProtocolVariantsField = value;
            }
        }
        
        /// <remarks/>
        public KeyPackagesFormatType SupportedKeyPackages {
            get {
                return this.supportedKeyPackagesField;
            }
            set {
                this.supportedKeyPackagesField = value;
            }
        }
        
        /// <remarks/>
        public AuthenticationDataType AuthenticationData {
            get {
                return this.authenticationDataField;
            }
            set {
                this.authenticationDataField = value;
            }
        }

        /// <remarks/>
        public ExtensionsType1 Extensions {
            get {
                return this.extensionsField;
            }
            set {
                this.extensionsField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class AlgorithmsType {
        private string[] algorithmField;

        /// <remarks/>
        [XmlElementAttribute("Algorithm", DataType="anyURI")]
        public string[] Algorithm {
            get {
                return this.algorithmField;
            }
            set {
                this.algorithmField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class ProtocolVariantsType {
        private object fourPassField;

        private KeyProtectionDataType twoPassField;

        /// <remarks/>
        public object FourPass {
            get {
                return this.fourPassField;
            }
            set {
                this.fourPassField = value;
            }
        }
        
        /// <remarks/>
        public KeyProtectionDataType TwoPass {
            get {
                return this.twoPassField;
            }
            set {
                this.twoPassField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class KeyProtectionDataType {
        private string[] supportedKeyProtectionMethodField;

        private PayloadType[] payloadField;

        /// <remarks/>
        [XmlElementAttribute("SupportedKeyProtectionMethod", DataType="anyURI")]
        public string[] SupportedKeyProtectionMethod {
            get {
                return this.supportedKeyProtectionMethodField;
            }
            set {
                this.supportedKeyProtectionMethodField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute("Payload")]
        public PayloadType[] Payload {
            get {
                return this.payloadField;
            }
            set {
                this.payloadField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class PayloadType {
        private object itemField;

        /// <remarks/>
        [XmlElementAttribute("Nonce", typeof(byte[]), DataType="base64Binary")]
        [XmlAnyElementAttribute()]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class KeyPackagesFormatType {
        private string[] keyPackageFormatField;

        /// <remarks/>
        [XmlElementAttribute("KeyPackageFormat", DataType="anyURI")]
        public string[] KeyPackageFormat {
            get {
                return this.keyPackageFormatField;
            }
            set {
                this.keyPackageFormatField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(TypeName="ExtensionsType", Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class ExtensionsType1 {
        private AbstractExtensionType[] extensionField;

        /// <remarks/>
        [XmlElementAttribute("Extension")]
        public AbstractExtensionType[] Extension {
            get {
                return this.extensionField;
            }
            set {
                this.extensionField = value;
            }
        }
    }
    
    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [XmlIncludeAttribute(typeof(ServerInfoType))]
    [XmlIncludeAttribute(typeof(ClientInfoType))]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public abstract class AbstractExtensionType {
        private bool criticalField;

        private bool criticalFieldSpecified;

        /// <remarks/>
        [XmlAttributeAttribute()]
        public bool Critical {
            get {
                return this.criticalField;
            }
            set {
                this.criticalField = value;
            }
        }

        /// <remarks/>
        [XmlIgnoreAttribute()]
        public bool CriticalSpecified {
            get {
                return this.criticalFieldSpecified;
            }
            set {
                this.criticalFieldSpecified = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class ServerInfoType : AbstractExtensionType {
        private byte[] dataField;

        /// <remarks/>
        [XmlElementAttribute(DataType="base64Binary")]
        public byte[] Data {
            get {
                return this.dataField;
            }
            set {
                this.dataField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class ClientInfoType : AbstractExtensionType {
        private byte[] dataField;

        /// <remarks/>
        [XmlElementAttribute(DataType="base64Binary")]
        public byte[] Data {
            get {
                return this.dataField;
            }
            set {
                this.dataField = value;
            }
        }
    }
    #endregion

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [XmlIncludeAttribute(typeof(KeyProvClientNoncePDU))]
    [XmlIncludeAttribute(typeof(KeyProvClientHelloPDU))]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public abstract class AbstractRequestType {
        private string versionField;

        /// <remarks/>
        [XmlAttributeAttribute()]
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }

    #region ServerHello
    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    [XmlRootAttribute("KeyProvServerHello", Namespace="urn:ietf:params:xml:ns:keyprov:dskpp", IsNullable=false)]
    public class KeyProvServerHelloPDU : AbstractResponseType {
        private string keyTypeField;

        private string encryptionAlgorithmField;

        private string macAlgorithmField;

        private KeyInfoType encryptionKeyField;

        private string keyPackageFormatField;

        private PayloadType payloadField;

        private ExtensionsType1 extensionsField;

        private MacType macField;

        /// <remarks/>
        [XmlElementAttribute(DataType="anyURI")]
        public string KeyType {
            get {
                return this.keyTypeField;
            }
            set {
                this.keyTypeField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute(DataType="anyURI")]
        public string EncryptionAlgorithm {
            get {
                return this.encryptionAlgorithmField;
            }
            set {
                this.encryptionAlgorithmField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute(DataType="anyURI")]
        public string MacAlgorithm {
            get {
                return this.macAlgorithmField;
            }
            set {
                this.macAlgorithmField = value;
            }
        }
        
        /// <remarks/>
        public KeyInfoType EncryptionKey {
            get {
                return this.encryptionKeyField;
            }
            set {
                this.encryptionKeyField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute(DataType="anyURI")]
        public string KeyPackageFormat {
            get {
                return this.keyPackageFormatField;
            }
            set {
                this.keyPackageFormatField = value;
            }
        }
        
        /// <remarks/>
        public PayloadType Payload {
            get {
                return this.payloadField;
            }
            set {
                this.payloadField = value;
            }
        }
        
        /// <remarks/>
        public ExtensionsType1 Extensions {
            get {
                return this.extensionsField;
            }
            set {
                this.extensionsField = value;
            }
        }
        
        /// <remarks/>
        public MacType Mac {
            get {
                return this.macField;
            }
            set {
                this.macField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [XmlIncludeAttribute(typeof(KeyProvServerFinishedPDU))]
    [XmlIncludeAttribute(typeof(KeyProvServerHelloPDU))]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public abstract class AbstractResponseType {
        private string versionField;

        private string sessionIDField;

        private StatusCode statusField;

        /// <remarks/>
        [XmlAttributeAttribute()]
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        [XmlAttributeAttribute()]
        public string SessionID {
            get {
                return this.sessionIDField;
            }
            set {
                this.sessionIDField = value;
            }
        }
        
        /// <remarks/>
        [XmlAttributeAttribute()]
        public StatusCode Status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
    }
    #endregion
    
    #region ClientNonce
    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    [XmlRootAttribute("KeyProvClientNonce", Namespace="urn:ietf:params:xml:ns:keyprov:dskpp", IsNullable=false)]
    public class KeyProvClientNoncePDU : AbstractRequestType {        
        private byte[] encryptedNonceField;

        private AuthenticationDataType authenticationDataField;

        private ExtensionsType1 extensionsField;

        private string sessionIDField;

        /// <remarks/>
        [XmlElementAttribute(DataType="base64Binary")]
        public byte[] EncryptedNonce {
            get {
                return this.encryptedNonceField;
            }
            set {
                this.encryptedNonceField = value;
            }
        }
        
        /// <remarks/>
        public AuthenticationDataType AuthenticationData {
            get {
                return this.authenticationDataField;
            }
            set {
                this.authenticationDataField = value;
            }
        }
        
        /// <remarks/>
        public ExtensionsType1 Extensions {
            get {
                return this.extensionsField;
            }
            set {
                this.extensionsField = value;
            }
        }
        
        /// <remarks/>
        [XmlAttributeAttribute()]
        public string SessionID {
            get {
                return this.sessionIDField;
            }
            set {
                this.sessionIDField = value;
            }
        }
    }
    #endregion

    #region ServerFinished
    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    [XmlRootAttribute("KeyProvServerFinished", Namespace="urn:ietf:params:xml:ns:keyprov:dskpp", IsNullable=false)]
    public class KeyProvServerFinishedPDU : AbstractResponseType {
        private KeyPackageType1 keyPackageField;

        private ExtensionsType1 extensionsField;

        private MacType macField;

        private AuthenticationMacType authenticationDataField;

        /// <remarks/>
        public KeyPackageType1 KeyPackage {
            get {
                return this.keyPackageField;
            }
            set {
                this.keyPackageField = value;
            }
        }
        
        /// <remarks/>
        public ExtensionsType1 Extensions {
            get {
                return this.extensionsField;
            }
            set {
                this.extensionsField = value;
            }
        }
        
        /// <remarks/>
        public MacType Mac {
            get {
                return this.macField;
            }
            set {
                this.macField = value;
            }
        }
        
        /// <remarks/>
        public AuthenticationMacType AuthenticationData {
            get {
                return this.authenticationDataField;
            }
            set {
                this.authenticationDataField = value;
            }
        }
    }
    #endregion
    
    /// <remarks/>
    [GeneratedCode("xsd", "4.8.3928.0")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(TypeName="KeyPackageType", Namespace="urn:ietf:params:xml:ns:keyprov:dskpp")]
    public class KeyPackageType1 {
        private string serverIDField;

        private string keyProtectionMethodField;

        private object itemField;

        /// <remarks/>
        [XmlElementAttribute(DataType="anyURI")]
        public string ServerID {
            get {
                return this.serverIDField;
            }
            set {
                this.serverIDField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute(DataType="anyURI")]
        public string KeyProtectionMethod {
            get {
                return this.keyProtectionMethodField;
            }
            set {
                this.keyProtectionMethodField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute("KeyContainer", typeof(KeyContainerType))]
        [XmlAnyElementAttribute()]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }
}
