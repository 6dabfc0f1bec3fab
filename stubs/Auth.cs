// Stand-in for the SDK's sign-in service (no real sign-in here): Login and Logout change the
// signed-in user and raise LoginChangedMessage.
using System;
using System.Collections.Generic;

namespace HP.Jarvis.Auth
{
    public class LoginChangedEventArgs : EventArgs
    {
        public enum LoginChangeType
        {
            userLogin,
            userLogout
        }

        public LoginChangedEventArgs(LoginChangeType type)
        {
            Type = type;
        }

        public LoginChangeType Type { get; }
    }

    public class LogonServiceActive
    {
        private Dictionary<string, string> _claims = new Dictionary<string, string>();

        /// <summary>
        /// The running sign-in service; null until the application sets it.
        /// </summary>
        public static LogonServiceActive Instance { get; set; }

        public string UserId { get; private set; }

        public event EventHandler<LoginChangedEventArgs> LoginChangedMessage;

        public string GetAccessTokenClaim(string name) => _claims.TryGetValue(name, out var value) ? value : null;

        public void Login(string userId, string stratusId)
        {
            UserId = userId;
            _claims = new Dictionary<string, string> { { "stratus_id", stratusId } };
            LoginChangedMessage?.Invoke(this, new LoginChangedEventArgs(LoginChangedEventArgs.LoginChangeType.userLogin));
        }

        public void Logout()
        {
            UserId = null;
            _claims = new Dictionary<string, string>();
            LoginChangedMessage?.Invoke(this, new LoginChangedEventArgs(LoginChangedEventArgs.LoginChangeType.userLogout));
        }
    }
}
