namespace vmcExtenderSetup
{
    /// <summary>
    /// How a setup run ended; the program exits with the code's value, so 0 means success.
    /// </summary>
    public class ExtenderSetupResult
    {
        public enum ErrorCode
        {
            Success = 0,
            MissingAuthenticationCredentials,
            IncorrectAuthenticationCredentials,
            Timeout,
            PlayerLoadFailure,
            PlayerLoadCriticalFailure
        }

        public ExtenderSetupResult(ErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public ErrorCode Code { get; private set; }
        public string Message { get; private set; }
    }
}
