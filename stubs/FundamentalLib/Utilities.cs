// Stand-in for FundamentalLib, an outside library that no registry serves (see README).
namespace FundamentalLib.Utilities
{
    public static class ExceptionExtensions
    {
        /// <summary>The exception's type, message and stack, inner exceptions included.</summary>
        public static string FormatEx(this Exception e) => e.ToString();
    }
}
