/*
 * String constants naming the fields of a profile record, plus a shared "Profile-" prefix. Because
 * they are const, their values are compiled into every referencing assembly. Changing one
 * therefore needs those assemblies rebuilt, or they keep using the old string.
 */
using System;
using CngUtilities;

namespace ServiceApi
{
    public static class ProfileRecordKeys
    {
        /// <summary>
        /// The only constant here that is a prefix rather than a complete field name.
        /// </summary>
        public const string ProfilePrefix = "Profile-";
        public const string ValueBoxUri = "BoxUri";
        public const string ValueActivated = "Activated";
        public const string ValueCardIdentifier = "CardIdentifier";
        public const string ValueCardType = "CardType";
        public const string ValueDeleteDisabled = "DeleteDisabled";
        public const string ValueDeleteProfileAfterImport = "DeleteProfileAfterImport";
        public const string ValueDisplayName = "DisplayName";
        public const string ValueEncryptionKeyDelete = "EncryptionKeyDelete";
        public const string ValueGenKey = "GenKey";
        public const string ValueIssuer = "Issuer";
        public const string ValueKeyList = "KeyList";
        public const string ValuePinResetButtonDisabled = "PinResetButtonDisabled";
        /// <summary>
        /// The stored name is "Id", not "ProfileId". Rely on the string value, not the constant's
        /// name.
        /// </summary>
        public const string ValueProfileId = "Id";
        public const string ValueReaderName = "ReaderName";
        public const string ValueSmartCardId = "SmartCardId";
        public const string ValueStatus = "Status";
        public const string ValueToken = "Token";
        public const string ValueType = "Type";
        public const string ValueUserId = "UserId";
        /// <summary>
        /// A separate name that sits beside TpmSlotNo.
        /// </summary>
        public const string ValueHaveTpmSlotNo = "HaveTpmSlotNo";
        public const string ValueTpmSlotNo = "TpmSlotNo";
        /// <summary>
        /// These two OTP names follow the same Value-prefixed convention as the rest.
        /// </summary>
        public const string ValueOtpUri = "OtpUri";
        public const string ValueOtpProtectedSecret = "OtpProtectedSecret";
    }
}
