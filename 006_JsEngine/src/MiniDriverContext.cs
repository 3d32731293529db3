/*
 * Exposes smart-card minidriver operations to scripts running in a Jint engine. SetupJSEngine
 * registers every instance method whose name starts with "MD_" as a script function bound to this
 * object, and it also defines a set of string, numeric and type constants. A script first calls
 * MD_InitializeCard, which loads a minidriver for a reader and returns a counter-based card
 * handle. Later MD_ calls look up the session by that handle and convert script byte arrays to and
 * from Uint8Array. Each session records the key handles obtained through MD_GetSharedKeyHandle, so
 * terminating a card or disposing the context destroys those keys before it disposes the driver.
 */
using Jint.Native;
using Jint;
using Logger;
using System;
using MiniDriver;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace JsEngine
{
	public class MiniDriverContext : IDisposable
	{
		/// <summary>
		/// Holds one entry per handle from MD_InitializeCard until MD_TerminateCard or Dispose
		/// removes it. Most MD_ methods read it with the indexer, so an unknown or already
		/// terminated handle throws KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<uint, MiniDriverSession> miniDriverSessions = new Dictionary<uint, MiniDriverSession>();

		private uint internalCardHandle = 0;
		/// <summary>
		/// Each read increments the counter before returning it, so the first handle is 1, the
		/// second is 2, and so on. Reading the property twice uses up two values.
		/// </summary>
		private uint CardHandleGenerated => ++internalCardHandle;

		~MiniDriverContext()
		{
			// With false, the finalizer releases nothing, so native drivers are freed only through
			// an explicit Dispose().
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposing) return;

			// The keys are copied to an array because RemoveMiniDriverSession deletes entries from
			// the dictionary while this loop runs.
			foreach (uint cardHandle in this.miniDriverSessions.Keys.ToArray())
			{
				try
				{
					this.RemoveMiniDriverSession(cardHandle);
				}
				catch (Exception e)
				{
					// Failures are caught per handle so the remaining sessions are still removed.
					Log.Warn($"Removing the context of {cardHandle} failed", e);
				}
			}
		}

		private void RemoveMiniDriverSession(uint cardHandle)
		{
			// An unknown handle only logs a warning, so MD_TerminateCard on a handle that was
			// already terminated returns quietly, unlike the other MD_ methods.
			if (!this.miniDriverSessions.ContainsKey(cardHandle))
			{
				Log.Warn($"No context exist to remove for {cardHandle}");
				return;
			}

			// The struct copy still shares the stored HashSet and driver references, so removals
			// made through it reach the dictionary's entry.
			MiniDriverSession miniDriverSession = this.miniDriverSessions[cardHandle];

			// The copy is needed because CardDestroyKey removes from this set. Keys are destroyed
			// before the driver is disposed, since destroying them goes through that driver. The
			// driver is disposed and the session dropped even when destroying a key throws.
			try
			{
				foreach (long keyHandle in miniDriverSession.keyHandles.ToArray())
				{
					this.CardDestroyKey(miniDriverSession, keyHandle);
				}
			}
			finally
			{
				miniDriverSession.miniDriver.Dispose();
				this.miniDriverSessions.Remove(cardHandle);
			}
		}
		private void CardDestroyKey(MiniDriverSession session, long keyHandle)
		{
			// The driver call comes first, so if it throws, the handle stays in the set and
			// teardown will try it again.
			session.miniDriver.CardDestroyKey(keyHandle);
			session.keyHandles.Remove(keyHandle);
		}

		public string[] MD_GetReaderNames()
		{
			return MiniDriverWrapper.GetReaderNames();
		}

		public JsValue MD_GetCardATR(string readerName)
		{
			return ExtraJsFunctions.ToUint8Array(MiniDriverWrapper.GetATR(readerName));
		}

		public struct JSMiniDriverInfo
		{
			public string Name;
			public string Path;
			public JsValue ATR;
			public JsValue ATRMask;
		}

		public JSMiniDriverInfo[] MD_GetMiniDriversInfo()
		{
			var jsInfos = new List<JSMiniDriverInfo>();

			foreach (var mdInfo in MiniDriverWrapper.GetMiniDriversInfo())
			{
				// Each wrapper info record is copied field by field, with the ATR and mask byte
				// arrays turned into Uint8Array for scripts.
				jsInfos.Add(new JSMiniDriverInfo
				{
					Name = mdInfo.Name,
					Path = mdInfo.Path,
					ATR = ExtraJsFunctions.ToUint8Array(mdInfo.ATR),
					ATRMask = ExtraJsFunctions.ToUint8Array(mdInfo.ATRMask),
				});
			}

			return jsInfos.ToArray();
		}

		public string[] MD_GetMiniDriverPaths()
		{
			return MiniDriverWrapper.MiniDriverPaths();
		}

		public uint MD_InitializeCard(string miniDriverPath, string readerName)
		{
			// The number is taken before the wrapper is built, so a constructor failure uses up a
			// handle value without registering a session.
			uint cardHandle = this.CardHandleGenerated;
			var miniDriver = new MiniDriverWrapper(miniDriverPath, readerName, true);

			// The session is added only after the driver was created, so every stored entry has a
			// live driver and an empty key set.
			this.miniDriverSessions.Add(cardHandle, new MiniDriverSession
			{
				miniDriver = miniDriver,
				keyHandles = new HashSet<long>(),
			});

			return cardHandle;
		}

		public void MD_TerminateCard(uint cardHandle)
		{
			this.RemoveMiniDriverSession(cardHandle);
		}

		/// <summary>
		/// Like the other session-based MD_ methods, this indexes the dictionary directly and
		/// throws for an unknown handle.
		/// </summary>
		internal JsValue MD_GetChallenge(uint cardHandle) => this.miniDriverSessions[cardHandle].miniDriver.GetChallenge().ToUint8Array();

		internal int MD_AuthenticateChallenge(uint cardHandle, JsValue response)
		{
			return this.miniDriverSessions[cardHandle].miniDriver.CardAuthenticateChallenge(response.AsUint8Array());
		}

		internal void MD_UnblockPin(
			uint cardHandle, JsValue authenticationData, JsValue newPinData,
			string jsUserId, JsValue jsRetryCount, JsValue jsFlags
		)
		{
			// A null user id defaults to "user" here but to "admin" in MD_ChangeAuthenticator. A
			// null retry count becomes 0, and null flags become 1.
			string userId = jsUserId ?? "user";
			// The cast truncates toward zero, so a script value of 2.9 is passed on as 2.
			int retryCount = jsRetryCount == null ? 0 : (int)jsRetryCount.AsNumber();
			int flags = jsFlags == null ? 1 : (int)jsFlags.AsNumber();

			this.miniDriverSessions[cardHandle].miniDriver.CardUnblockPin(
				userId, authenticationData.AsUint8Array(), newPinData.AsUint8Array(),
				retryCount, flags
			);
		}

		internal int MD_ChangeAuthenticator(uint cardHandle, JsValue authenticationData, JsValue newKey, string jsUserId, JsValue jsRetryCount, JsValue jsFlags)
		{
			// Uses the same null defaults as MD_UnblockPin, except that the user id falls back to
			// "admin".
			string userId = jsUserId ?? "admin";
			int retryCount = jsRetryCount == null ? 0 : (int)jsRetryCount.AsNumber();
			int flags = jsFlags == null ? 1 : (int)jsFlags.AsNumber();

			return this.miniDriverSessions[cardHandle].miniDriver.CardChangeAuthenticator(
				userId, authenticationData.AsUint8Array(), newKey.AsUint8Array(),
				retryCount, flags
			);
		}

		internal void MD_AuthenticatePin(uint cardHandle, string role, JsValue pin)
		{
			this.miniDriverSessions[cardHandle].miniDriver.CardAuthenticatePin(role, pin.AsUint8Array());
		}

		internal void MD_Deauthenticate(uint cardHandle, string role)
		{
			this.miniDriverSessions[cardHandle].miniDriver.CardDeauthenticate(role);
		}

		internal string[] MD_EnumFiles(uint cardHandle, string directoryName)
		{
			return this.miniDriverSessions[cardHandle].miniDriver.CardEnumFiles(directoryName);
		}

		internal void MD_WriteFile(uint cardHandle, string directoryName, string fileName, JsValue data)
		{
			this.miniDriverSessions[cardHandle].miniDriver.CardWriteFile(directoryName, fileName, data.AsUint8Array());
		}

		internal JsValue MD_ReadFile(uint cardHandle, string directoryName, string fileName)
		{
			return this.miniDriverSessions[cardHandle].miniDriver.CardReadFile(directoryName, fileName).ToUint8Array();
		}

		internal void MD_CreateFile(uint cardHandle, string directoryName, string fileName, int size, int accessConditions)
		{
			// The script gives the raw number, and the cast to CARD_FILE_ACCESS_CONDITION does not
			// check it against the declared members.
			this.miniDriverSessions[cardHandle].miniDriver.CardCreateFile(
				directoryName, fileName, size, (MiniDriverWrapper.CARD_FILE_ACCESS_CONDITION)accessConditions
			);
		}

		internal void MD_DeleteFile(uint cardHandle, string directoryName, string fileName)
		{
			this.miniDriverSessions[cardHandle].miniDriver.CardDeleteFile(directoryName, fileName);
		}

		internal void MD_SetProperty(uint cardHandle, string property, JsValue data)
		{
			this.miniDriverSessions[cardHandle].miniDriver.CardSetProperty(property, data.AsUint8Array());
		}

		internal JsValue MD_GetProperty(uint cardHandle, string property, int capacity)
		{
			// The capacity goes to the wrapper unchanged, and the returned bytes become a
			// Uint8Array.
			return this.miniDriverSessions[cardHandle].miniDriver.CardGetProperty(property, capacity).ToUint8Array();
		}

		internal void MD_CreateContainer(
			uint cardHandle, int index, uint flag, uint keySpec, int keySize, JsValue key
		)
		{
			this.miniDriverSessions[cardHandle].miniDriver.CardCreateContainer(
				index, flag, keySpec, keySize, key.AsUint8Array()
			);
		}

		internal void MD_DeleteContainer(uint cardHandle, int index)
		{
			this.miniDriverSessions[cardHandle].miniDriver.CardDeleteContainer(index);
		}

		public struct ContainerInfo
		{
			public uint version;
			public JsValue sigPublicKey;
			public JsValue keyExPublicKey;
		}

		internal ContainerInfo MD_GetContainerInfo(uint cardHandle, int index)
		{
			var nativeInfo = this.miniDriverSessions[cardHandle].miniDriver.CardGetContainerInfo(index);

			return new ContainerInfo
			{
				version = nativeInfo.version,
				sigPublicKey = nativeInfo.sigPublicKey.ToUint8Array(),
				keyExPublicKey = nativeInfo.keyExPublicKey.ToUint8Array(),
			};
		}

		public struct SharedKeyHandle
		{
			public long keyHandle;
			public JsValue output;
		}

		internal SharedKeyHandle MD_GetSharedKeyHandle(uint cardHandle, JsValue input = null)
		{
			var wrapper = this.miniDriverSessions[cardHandle].miniDriver;
			// When the optional input is left out, an empty byte array is sent instead.
			var inputBytes = input is null ? new byte[] { } : input.AsUint8Array();

			var nativeInfo = wrapper.CardGetSharedKeyHandle(inputBytes);
			// Keys from this call are the only ones tracked, so only they are destroyed
			// automatically when the card is terminated or the context disposed.
			this.miniDriverSessions[cardHandle].keyHandles.Add(nativeInfo.keyHandle);

			return new SharedKeyHandle
			{
				keyHandle = nativeInfo.keyHandle,
				output = nativeInfo.output.ToUint8Array(),
			};
		}

		internal JsValue MD_GetKeyProperty(uint cardHandle, long keyHandle, string cardKeyProperty)
		{
			return this.miniDriverSessions[cardHandle].miniDriver.CardGetKeyProperty(keyHandle, cardKeyProperty).ToUint8Array();
		}

		internal void MD_DestroyKey(uint cardHandle, long keyHandle)
		{
			var miniDriverSession = this.miniDriverSessions[cardHandle];
			// Going through CardDestroyKey keeps the tracked set in step with the driver. If the
			// handle was never tracked, the Remove there has no effect.
			this.CardDestroyKey(miniDriverSession, keyHandle);
		}

		internal JsValue MD_ProcessEncryptedData(uint cardHandle, long keyHandle, string secureFunction, JsValue encryptedData)
		{
			var wrapper = this.miniDriverSessions[cardHandle].miniDriver;
			// The script must pass a JS array with exactly one element. Zero elements or several
			// throw before the driver is called, though the wrapper still receives an array of
			// blobs.
			var jsEncData = encryptedData.AsArray();
			if (jsEncData.Count() != 1)
			{
				throw new InvalidOperationException("Not implemented support for multiple encrypted data BLOBs");
			}

			var encryptedDataBlobs = jsEncData.Select(x => x.AsUint8Array()).ToArray();

			return wrapper.CardProcessEncryptedData(keyHandle, secureFunction, encryptedDataBlobs).ToUint8Array();
		}

		internal void SetupJSEngine(Engine engine)
		{
			// Public and non-public instance methods are both scanned, so internal MD_ methods are
			// exposed too. Any method added with this prefix becomes callable from scripts, and
			// renaming one changes its script name.
			this.GetType()
				.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(method => method.Name.StartsWith("MD_"))
				.ToList()
				.ForEach(method => engine.SetMethod(method, this));

			engine.SetValue("CARD_KEY_PROP_THUMBPRINT", "KeyExchangeThumbPrint");
			engine.SetValue("CSF_IMPORT_KEYPAIR", "Import Key Pair");
			engine.SetValue("CSF_CHANGE_AUTHENTICATOR", "Change Authenticator");
			engine.SetValue("CSF_AUTHENTICATE", "Authenticate");

			engine.SetValue("CARD_USER_EVERYONE", "anonymous");
			engine.SetValue("CARD_USER_USER", "user");
			engine.SetValue("CARD_USER_ADMIN", "admin");

			// The wrapper constants are cast to double so scripts see them as ordinary JS numbers.
			engine.SetValue("AT_KEYEXCHANGE", (double)MiniDriverWrapper.AT_KEYEXCHANGE);
			engine.SetValue("AT_SIGNATURE", (double)MiniDriverWrapper.AT_SIGNATURE);

			engine.SetValue("CARD_CREATE_CONTAINER_KEY_GEN", (double)MiniDriverWrapper.CARD_CREATE_CONTAINER_KEY_GEN);
			engine.SetValue("CARD_CREATE_CONTAINER_KEY_IMPORT", (double)MiniDriverWrapper.CARD_CREATE_CONTAINER_KEY_IMPORT);

			engine.SetValue("CACHE_FILE", MiniDriverWrapper.CACHE_FILE);
			engine.SetValue("CARD_IDENTIFIER_FILE", MiniDriverWrapper.CARD_IDENTIFIER_FILE);
			engine.SetValue("CONTAINER_MAP_FILE", MiniDriverWrapper.CONTAINER_MAP_FILE);
			engine.SetValue("ROOT_STORE_FILE", MiniDriverWrapper.ROOT_STORE_FILE);

			engine.SetValue("CARD_AUTHENTICATE_PIN_CHALLENGE_RESPONSE", 1);
			engine.SetValue("CARD_AUTHENTICATE_PIN_PIN", 2);

			engine.SetValue("CARD_BASE_CSP_DIR", "mscp");
			// The root directory is given to scripts as a JS null rather than a string name.
			engine.SetValue("CARD_ROOT_DIR", JsValue.FromObject(engine, null));

			// These register the wrapper's nested types, so scripts can read their members, such
			// as access-condition values for MD_CreateFile.
			engine.SetValue("CARD_CACHE_FILE_FORMAT", typeof(MiniDriverWrapper.CARD_CACHE_FILE_FORMAT));
			engine.SetValue("CONTAINER_MAP_RECORD", typeof(MiniDriverWrapper.CONTAINER_MAP_RECORD));
			engine.SetValue("CARD_FILE_ACCESS_CONDITION", typeof(MiniDriverWrapper.CARD_FILE_ACCESS_CONDITION));
		}

		/// <summary>
		/// As MiniDriverWrapper can consist of other handles implement that here collectively
		/// </summary>
		private struct MiniDriverSession
		{
			/// <summary>
			/// Pairs each loaded driver with the key handles issued through it, so the keys can be
			/// destroyed through the same driver before it is disposed.
			/// </summary>
			internal MiniDriverWrapper miniDriver;
			internal HashSet<long> keyHandles;
		}
    }
}
