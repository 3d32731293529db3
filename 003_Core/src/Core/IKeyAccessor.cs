/*
 * Pairs a key's descriptive information with an asynchronous Unlock that yields a disposable
 * handle to the CNG key.
 */
using ServiceApi;
using System.Threading.Tasks;

namespace Core
{
    public interface IKeyAccessor
    {
        IKeyInformation Information { get; }
        Task<IUnlockedCngKey> Unlock();
    }
}
