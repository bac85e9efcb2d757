using System;

namespace Common.Torteno.Utilities.NetFlixAPI {
    public class LoginFailedException : Exception {
        public LoginFailedException(string email) : base("Unable to sign in to NetFlix as " + email + ".") {;}
    }
}
