// Stand-in for the maker's framework (Guard): a small working replacement written from its callers.
using System;

namespace IXVEVO.Imaging.Wjp.Core.Framework
{
    /// <summary>
    /// Argument checks shared by the components.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Throws an ArgumentNullException naming the argument when its value is null.
        /// </summary>
        /// <param name="argumentValue">the value to check</param>
        /// <param name="argumentName">the name of the argument</param>
        public static void ArgumentNotNull(object argumentValue, string argumentName)
        {
            if (argumentValue == null)
                throw new ArgumentNullException(argumentName);
        }
    }
}
