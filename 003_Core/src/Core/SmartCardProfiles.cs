using System.Collections.Concurrent;
using Logger;
using ServiceApi;
using SmartCardAdmin;

namespace Core;

/// <summary>
/// The temporary profiles of the cards in the readers. As the smart-card monitor's client it adds a
/// profile when a card of a known type arrives and drops it when the card leaves.
/// </summary>
public sealed class SmartCardProfiles : SmartCardMonitor.IClient
{
    private static readonly SmartCardProfiles _instance = new();

    /// <summary>
    /// The card types, known by the start of their answer to reset; other cards, such as virtual
    /// smart cards, get no temporary profile.
    /// </summary>
    private static readonly (Atr Prefix, SmartCardType Type)[] _cardTypes =
    [
        (new Atr(Convert.FromHexString("3BD218008131FE58C9")), SmartCardType.CardOS),
        (new Atr(Convert.FromHexString("3B7F96000080318065B085")), SmartCardType.Gemalto),
        (new Atr(Convert.FromHexString("3BDC18FF8191FE1FC38073C8211366")), SmartCardType.JCOP3),
        (new Atr(Convert.FromHexString("3BF81300008131FE15597562696B6579")), SmartCardType.Yubi),
        (new Atr(Convert.FromHexString("3BFD1300008131FE158073C021C057597562694B6579")), SmartCardType.Yubi),
    ];

    private readonly ConcurrentDictionary<SmartCardReaderName, ITemporaryProfile> _profiles = new();

    /// <summary>
    /// Where the monitor reads the readers and their cards from.
    /// </summary>
    internal Func<ICurrentSmartCardSet> NewReaderSet { get; set; } = () => new CurrentReaders();

    public static SmartCardProfiles Instance() => _instance;

    public IEnumerable<ITemporaryProfile> Profiles() => _profiles.Values;

    ICurrentSmartCardSet SmartCardMonitor.IClient.NewCurrentSmartCardSet() => NewReaderSet();

    void SmartCardMonitor.IClient.OnAdded(SmartCardReaderName readerName, Atr atr, CancellationToken cancel)
    {
        var known = _cardTypes.Where(c => atr.StartsWith(c.Prefix)).Select(c => (SmartCardType?)c.Type).FirstOrDefault();
        if (known is not { } cardType)
        {
            Log.Info($"No profile for the card in {readerName}, ATR {atr}");
            return;
        }

        // The profile is listed at once; its certificates stay pending until they are read.
        var profile = ProfileMetadata.CreateTemporaryProfile(cardType, readerName);
        _profiles[readerName] = profile;
        using (var con = SmartCardConnection.Connect(readerName.ToString()))
        {
            profile.SetSmartCardInfo(SmartCardToken.GetSmartCardInfo(con));
        }
        cancel.ThrowIfCancellationRequested();
        profile.SetSmartCardCertificates(CngUtilities.CngUtilities.GetSmartCardCertificates(readerName));
    }

    void SmartCardMonitor.IClient.OnRemoved(SmartCardReaderName readerName) => _profiles.TryRemove(readerName, out _);

    void SmartCardMonitor.IClient.OnError(Exception ex) => Log.Error("Smart card monitoring failed", ex);
}
