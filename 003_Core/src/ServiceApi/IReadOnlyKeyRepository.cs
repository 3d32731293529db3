/*
 * Read-only lookup of KeyInformation by KeyIdentifier. It offers enumeration, a membership test, a
 * non-throwing TryGet and a direct Get.
 */
using System.Collections.Generic;

namespace ServiceApi
{
    public interface IReadOnlyKeyRepository
    {
        IEnumerable<KeyInformation> All();
        bool Contains(KeyIdentifier id);
        bool TryGet(KeyIdentifier id, out KeyInformation info);
        KeyInformation Get(KeyIdentifier id);
    }
}
