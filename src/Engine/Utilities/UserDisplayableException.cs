using System;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// This exception carries a message that may be displayed to the user.
    /// </summary>
    public class UserDisplayableException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserDisplayableException"/> class
        /// with the specified message.
        /// </summary>
        /// <param name="userDisplayableMessage">Message that shall be displayed to the user</param>
        public UserDisplayableException(string userDisplayableMessage) :
            base(userDisplayableMessage)
        { }
    }
}
