using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace Common.Licensing;

/// <summary>
/// A licence file: an XML document with the root element <c>FroAccess</c>. Its <c>Integrity</c> element holds the
/// certificate chain and the signature over the rest of the document (see <see cref="CertificateHandling"/>).
/// Read and written by <see cref="FileHandling"/>.
/// </summary>
[XmlRoot("FroAccess")]
public class LicenseFile
{
    public LicenseFileUser User { get; set; }

    public LicenseFileValidity Validity { get; set; }

    public LicenseFileRights Rights { get; set; }

    public LicenseFileVisualization4 Visualization4 { get; set; }

    /// <summary>
    /// PEM text of the licensee's client certificate followed by its private key.
    /// </summary>
    public string ClientCertificate { get; set; }

    public LicenseFileIntegrity Integrity { get; set; }

    /// <summary>
    /// The document exactly as it was read. The signature covers this text, so it is what gets written back.
    /// </summary>
    [XmlIgnore]
    public string ContentXml { get; set; }

    /// <summary>
    /// A new certificate with its private key on every call, or null when the licence carries none.
    /// </summary>
    public X509Certificate2 GetClientCertificate()
    {
        if (string.IsNullOrWhiteSpace(ClientCertificate))
        {
            return null;
        }

        return X509Certificate2.CreateFromPem(ClientCertificate, ClientCertificate);
    }
}

/// <summary>
/// The <c>Integrity</c> element: the PEM chain (signer first) and the signature as hex, Key2 (DER) taking
/// precedence over Key1.
/// </summary>
public class LicenseFileIntegrity
{
    [XmlElement("Chain")]
    public List<string> Chain { get; set; } = new();

    public string Key1 { get; set; }

    public string Key2 { get; set; }
}

public class LicenseFileUser
{
    public string Id { get; set; }
}

public class LicenseFileValidity
{
    public DateTime DateOfIssue { get; set; }

    public DateTime DateOfExpiry { get; set; }
}

public class LicenseFileRights
{
    [XmlElement("Entry")]
    public List<LicenseFileRightsEntry> Entries { get; set; } = new();
}

/// <summary>
/// One right, e.g. <c>&lt;Entry Key="HT_2021" Value="Ltc5000HumanTouch"/&gt;</c>.
/// </summary>
public class LicenseFileRightsEntry
{
    [XmlAttribute]
    public string Key { get; set; }

    [XmlAttribute]
    public string Value { get; set; }

    /// <summary>
    /// The value as a right level (names match ignoring case), or null when it names none.
    /// </summary>
    [XmlIgnore]
    public LicenseFileRightLevel? ValueAsEnum =>
        Enum.TryParse(Value?.Trim(), true, out LicenseFileRightLevel level) && Enum.IsDefined(level) ? level : null;
}

public enum LicenseFileRightLevel
{
    Ltc5000HumanTouch,
    Ltc5000Robotic,
    Ltc5000AirflowTouch
}

/// <summary>
/// The section for this application line: the feature switches, an optional upper bound of the application version
/// and the controllers the licence is bound to.
/// </summary>
public class LicenseFileVisualization4
{
    public LicenseFileFeature Visu4 { get; set; }

    public string MaxVersion { get; set; }

    [XmlArray("EquipmentIDs")]
    [XmlArrayItem("EquipmentID")]
    public List<string> EquipmentIDs { get; set; } = new();

    public LicenseFileFeature MultiSession { get; set; }

    public LicenseFileFeature Trending { get; set; }

    public LicenseFileFeature TrendingFull { get; set; }

    public LicenseFileFeature Scheme { get; set; }

    public LicenseFileFeature NotificationMail { get; set; }

    public LicenseFileFeature SystemConfigurationGet { get; set; }

    public LicenseFileFeature SystemConfigurationReSet { get; set; }

    public LicenseFileFeature SystemConfigurationFdbApiSend { get; set; }

    public LicenseFileFeature SystemConfigurationFdbApiRequestLast { get; set; }

    public LicenseFileFeature OpcuAsRead { get; set; }

    public LicenseFileFeature OpcuAsWrite { get; set; }

    public LicenseFileFeature ServiceAccess { get; set; }

    public LicenseFileFeature FaultAcknowledge { get; set; }

    public LicenseFileFeature ReSetCounters { get; set; }

    public LicenseFileFeature ForceIOs { get; set; }

    public LicenseFileFeature KeepLogon { get; set; }
}

/// <summary>
/// A feature switch, e.g. <c>&lt;Trending Value="true"/&gt;</c>. A missing element reads as switched off.
/// </summary>
public class LicenseFileFeature
{
    [XmlAttribute]
    public bool Value { get; set; }

    public static implicit operator bool(LicenseFileFeature feature) => feature?.Value ?? false;
}
