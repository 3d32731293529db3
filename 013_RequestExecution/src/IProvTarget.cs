/*
 * Describes a provisioning target: its message and profile, initialization with progress
 * reporting, access to a KeyManager, building a response payload from signed keys, and finalizing
 * or rolling back the new keys.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core;
using Fenbebex;
using ServiceApi;

namespace RequestExecution;

public interface IProvTarget
{
    ProvMessage ProvMessage { get; }
    ProfileMetadata Profile { get; }

    Task Initialize(IProgress<ProgressState> progress);
    Task<KeyManager> GetKeyManager();
    ProvResponse.ResponsePayload CreateResponsePayload(IEnumerable<ProvResponse.SignedKey> signedKeys);
    Task Finalize(KeyManager newKeys);
    Task Rollback(KeyManager newKeys);
}
