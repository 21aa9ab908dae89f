/*
 * Exception for a refused shop purchase or sale that carries an ErrorCode.
 */
using ALIVE.Core.Protocol;

namespace ALIVE.Server.Shops
{
    /// <summary>Raised when a purchase or sale is refused.</summary>
    public sealed class ShopRefusedException : System.Exception
    {
        /// <summary>
        /// Stays DomainRefusal unless the code-taking constructor sets another value.
        /// </summary>
        public ErrorCode Code { get; } = ErrorCode.DomainRefusal;

        public ShopRefusedException() { }
        public ShopRefusedException(string message) : base(message) { }
        public ShopRefusedException(string message, System.Exception inner) : base(message, inner) { }
        public ShopRefusedException(ErrorCode code, string message) : base(message)
        {
            Code = code;
        }
    }
}
