/*
 * Profile information that also carries a smart card reader name. The card's info and certificates
 * are supplied afterwards through setters.
 */
using CngUtilities;
using ServiceApi;

namespace Core
{
    public interface ITemporaryProfile : IProfileInfo
    {
        SmartCardReaderName ReaderName { get; }
        void SetSmartCardInfo(SmartCardInfo info);
        void SetSmartCardCertificates(CngUtilities.CngUtilities.SmartCardCertificates certsFromCard);
    }
}
