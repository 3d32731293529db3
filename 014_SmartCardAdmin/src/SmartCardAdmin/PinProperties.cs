/*
 * Value types that describe which PINs an operation covers, how a PIN operation ended, and what
 * the user may change or unblock.
 */
namespace SmartCardAdmin
{
    public enum PinOptions
    {
        None = 0,
        Primary = 1,
        Signature = 2,
        /// <summary>
        /// Equals Primary | Signature, the value both bits give.
        /// </summary>
        PrimaryAndSignature = 3
    };
    public enum PinStatus
    {
        Ok,
        Wrong,
        Complexity,
        Blocked
    };
    public struct PinPermissions
    {
        public PinOptions CanBeChanged { get; set; }
        public PinOptions CanBeUnblocked { get; set; }
    }
}
